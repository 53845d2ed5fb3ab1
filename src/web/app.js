import { describe } from "./protocol.mjs";

document.getElementById("status").textContent = describe(location.host);
