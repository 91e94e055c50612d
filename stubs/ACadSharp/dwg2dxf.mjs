// Part of the replacement for the ACadSharp package (not served by the NuGet registry here):
// DwgReader hands DWG reading to the npm package @mlightcad/libredwg-web through this script,
// which converts the DWG file named by its argument and writes the DXF text to stdout.
import { readFileSync } from 'node:fs';
import { fileURLToPath } from 'node:url';
import { LibreDwg } from '@mlightcad/libredwg-web';

const wasm = fileURLToPath(new URL('./node_modules/@mlightcad/libredwg-web/wasm/', import.meta.url));
const lib = await LibreDwg.create(wasm);
const bytes = readFileSync(process.argv[2]);
const dxf = lib.dwg_write_dxf(bytes.buffer.slice(bytes.byteOffset, bytes.byteOffset + bytes.length));
if (!dxf) {
  console.error('DWG conversion failed');
  process.exit(1);
}
process.stdout.write(dxf);
