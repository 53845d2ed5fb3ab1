export function describe(host) {
  return "Served by " + host;
}
