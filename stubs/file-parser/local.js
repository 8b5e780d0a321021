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
// NoiseStudioConnection.InitializeDl5 reads (timeSingleMeasures: one entry with a config per
// column, rows {timestamp, <column>: value, ...}); levels given in dB are written as sound pressure in
// Pascal (p0 = 20 uPa), the unit the library converts back to dB. A .wav input gives the recording's attachment JSON;
// a .json input is copied through unchanged.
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
if (path.extname(args.input).toLowerCase() === '.wav') {
  // A RIFF/WAVE recording gives the attachment JSON LocalParsingWav reads: its format from the
  // "fmt " chunk, its duration from the "data" chunk, the file's modification time as its start.
  const b = fs.readFileSync(args.input);
  if (b.toString('ascii', 0, 4) !== 'RIFF' || b.toString('ascii', 8, 12) !== 'WAVE') {
    console.error(`not a WAVE file: ${args.input}`);
    process.exit(1);
  }
  const meta = { Container: 'WAVE', TagTypes: [], TrackInfo: [] };
  let dataSize = 0;
  for (let o = 12; o + 8 <= b.length; o += 8 + b.readUInt32LE(o + 4) + (b.readUInt32LE(o + 4) & 1)) {
    const id = b.toString('ascii', o, o + 4);
    if (id === 'fmt ') {
      meta.Codec = b.readUInt16LE(o + 8) === 1 ? 'PCM' : 'format ' + b.readUInt16LE(o + 8);
      meta.lossless = b.readUInt16LE(o + 8) === 1;
      meta.numberOfChannels = b.readUInt16LE(o + 10);
      meta.sampleRate = b.readUInt32LE(o + 12);
      meta.bitrate = b.readUInt32LE(o + 16) * 8;
      meta.bitsPerSample = b.readUInt16LE(o + 22);
    } else if (id === 'data') dataSize = b.readUInt32LE(o + 4);
  }
  meta.duration = meta.bitrate ? dataSize * 8 / meta.bitrate : 0;
  const from = Math.round(fs.statSync(args.input).mtimeMs);
  fs.writeFileSync(outFile, JSON.stringify({ id: base, data: { fromTimestamp: from, toTimestamp: from + Math.round(meta.duration * 1000), metadata: meta } }, null, 2));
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
// A column name L<weighting><class>[max|min] gives the measure's weighting, parameter class and
// type: LAeq -> A, lxeq; LAFp -> A, lxfp; LCpkmax -> C, lxpk, MAX.
const measureConfig = name => {
  const m = /^L([ACZ])([a-z]+?)(max|min)?$/i.exec(name) || [];
  return { measureId: name, label: name, period, pond: (m[1] || '').toUpperCase(),
    parameterClass: m[2] ? 'lx' + m[2].toLowerCase() : '', integration: '', type: (m[3] || '').toUpperCase() };
};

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
  timeSingleMeasures: [{
    id: base,
    name: base,
    period,
    totalValues: data.length,
    minTimestamp: iso(data[0].ts),
    maxTimestamp: iso(data[data.length - 1].ts),
    config: cols.slice(1).map(name => measureConfig(name)),
    values: data.map(d => Object.fromEntries([['timestamp', d.ts], ...cols.slice(1).map((name, c) =>
      [name, d.cells[c + 1] === '' ? null : 2e-5 * Math.pow(10, Number(d.cells[c + 1]) / 20)])])),
  }],
  timeSeries: [],
};
fs.writeFileSync(outFile, JSON.stringify(session, null, 2));
console.log(`written ${outFile}`);
