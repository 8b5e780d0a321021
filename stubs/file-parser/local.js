// STAND-IN for the maker's npm "file-parser" (not available here). Run as
//   npm run local -- --input=<file> --output=<folder> --timezone=<zone>
// It reads a DODL file in this plain text form (made up for the stand-in):
//   name: history            <- "key: value" header lines (name, reference, note, source,
//   reference: XL2 A2A-123      createdAt, timezone, preamplifierModel, preamplifierSerial,
//   ...                         microphoneModel, microphoneSerial, period in ms)
//   <empty line>
//   timestamp;LAeq;LAFmax    <- table header: ISO time or unix ms, then one column per measure
//   2026-12-01T10:00:00Z;55.2;60.1
// and writes <output>/<input name>.json shaped as the SoundSession2 JSON that
// NoiseStudioConnection.InitializeDl5 reads (timeSingleMeasures: one entry per column with its
// config, values {timestamp, <column>: value}); levels given in dB are written as sound pressure in
// Pascal (p0 = 20 uPa), the unit the library converts back to dB. A .json input is copied through unchanged.
const fs = require('fs');
const path = require('path');

const args = {};
for (const a of process.argv.slice(2)) {
  const m = /^--([^=]+)=(.*)$/.exec(a);
  if (m) args[m[1]] = m[2];
}
if (!args.input || !args.output) {
  console.error('usage: npm run local -- --input=<file> --output=<folder> [--timezone=<zone>]');
  process.exit(2);
}
const base = path.basename(args.input, path.extname(args.input));
fs.mkdirSync(args.output, { recursive: true });
const outFile = path.join(args.output, base + '.json');
if (path.extname(args.input).toLowerCase() === '.json') {
  fs.copyFileSync(args.input, outFile);
  process.exit(0);
}

const lines = fs.readFileSync(args.input, 'utf8').split(/\r?\n/);
const header = {};
let i = 0;
for (; i < lines.length && lines[i].trim() !== ''; i++) {
  const k = lines[i].indexOf(':');
  if (k > 0) header[lines[i].slice(0, k).trim()] = lines[i].slice(k + 1).trim();
}
while (i < lines.length && lines[i].trim() === '') i++;
const rows = lines.slice(i).filter(l => l.trim() !== '').map(l => l.split(';').map(c => c.trim()));
if (rows.length < 2) {
  console.error(`no measures in ${args.input}`);
  process.exit(1);
}
const cols = rows[0];
const toMs = t => (/^\d+$/.test(t) ? Number(t) : Date.parse(t));
const data = rows.slice(1).map(r => ({ ts: toMs(r[0]), cells: r }));
const period = Number(header.period) || (data.length > 1 ? data[1].ts - data[0].ts : 1000);
const iso = ms => new Date(ms).toISOString();

const session = {
  id: header.source || base,
  name: header.name || base,
  reference: header.reference || '',
  note: header.note || '',
  source: header.source || base,
  timezone: header.timezone || args.timezone || 'UTC',
  createdAt: header.createdAt || iso(data[0].ts),
  minTimestamp: iso(data[0].ts),
  maxTimestamp: iso(data[data.length - 1].ts),
  config: {
    preamplifierModel: header.preamplifierModel || null,
    preamplifierSerial: header.preamplifierSerial || null,
    microphoneModel: header.microphoneModel || null,
    microphoneSerial: header.microphoneSerial || null,
  },
  timeSingleMeasures: cols.slice(1).map((name, c) => ({
    id: name,
    name,
    period,
    totalValues: data.length,
    minTimestamp: iso(data[0].ts),
    maxTimestamp: iso(data[data.length - 1].ts),
    config: [{ measureId: name, label: name, period, pond: (/^L([ACZ])/.exec(name) || [])[1] || '', parameterClass: '', integration: '', type: '' }],
    values: data.map(d => ({ timestamp: d.ts, [name]: d.cells[c + 1] === '' ? null : 2e-5 * Math.pow(10, Number(d.cells[c + 1]) / 20) })),
  })),
  timeSeries: [],
};
fs.writeFileSync(outFile, JSON.stringify(session, null, 2));
console.log(`written ${outFile}`);
