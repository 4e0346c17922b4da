'use strict';

const DATA = 'https://data.aupropmon.local';
const RANGE_KEYS = { '6 óra': '6h', '24 óra': '24h', '3 nap': '3d', '7 nap': '7d', '30 nap': '30d' };
const REFRESH_MS = 5 * 60 * 1000;
const STALE_MS = 15 * 60 * 1000;
// The observer is fixed: Budapest, Hungary (47.5° N, 19.0° E). Aurora distances are measured
// from here.
const OBSERVER = { lat: 47.5, lon: 19.0 };
// How far north (km) an aurora low on the horizon can still be seen from the observer.
const VIEWING_RANGE_KM = 850;
// Half an OVATION grid cell of margin, in km.
const MARGIN_KM = 50;
// Aurora points below this probability (%) do not count for the distance.
const MIN_PROBABILITY = 10;

const $ = id => document.getElementById(id);
const bridge = window.chrome && window.chrome.webview ? window.chrome.webview : null;
const post = message => { if (bridge) bridge.postMessage(message); };

let payload = null;
let loadSeq = 0;
let consecutiveReadings = 0;
let standing = { 'coupled-l1': false, 'aurora-reach': false };
let mapFeatures = null;
let hmiUrl = null;

function el(tag, text) {
  const e = document.createElement(tag);
  if (text !== undefined) e.textContent = text;
  return e;
}

const ISO = /^\d{4}-\d\d-\d\dT\d\d:\d\d/;
function fmt(v) {
  if (v === null || v === undefined || v === '') return '–';
  if (typeof v === 'boolean') return v ? 'yes' : 'no';
  if (typeof v === 'number') {
    if (Number.isInteger(v)) return String(v);
    return Math.abs(v) < 0.01 ? v.toExponential(2) : String(Math.round(v * 100) / 100);
  }
  if (typeof v === 'string' && ISO.test(v)) {
    // Text without an offset is UTC, as the service reads it.
    const t = Date.parse(/(Z|[+-]\d\d:?\d\d)$/i.test(v) ? v : v + 'Z');
    if (!isNaN(t)) return new Date(t).toISOString().slice(0, 16).replace('T', ' ') + ' UTC';
  }
  return typeof v === 'object' ? JSON.stringify(v) : String(v);
}

// columns: [key or function, heading]
function table(container, columns, rows) {
  if (!Array.isArray(rows) || rows.length === 0) {
    container.replaceChildren(el('p', 'No data.'));
    return;
  }
  const t = el('table');
  t.border = '1';
  const head = t.createTHead().insertRow();
  columns.forEach(c => head.appendChild(el('th', c[1])));
  const body = t.createTBody();
  rows.forEach(row => {
    const tr = body.insertRow();
    columns.forEach(c => { tr.insertCell().textContent = fmt(typeof c[0] === 'function' ? c[0](row) : row[c[0]]); });
  });
  container.replaceChildren(t);
}

// A two-column field/value table; pairs are [key, label], or every key of the object.
function fields(container, obj, pairs) {
  if (!obj || typeof obj !== 'object') {
    container.replaceChildren(el('p', 'No data.'));
    return;
  }
  pairs = pairs || Object.keys(obj).map(k => [k, k]);
  table(container, [[r => r[0], 'Field'], [r => r[1], 'Value']], pairs.map(p => [p[1], obj[p[0]]]));
}

function setStatus(text) { $('status').textContent = text; }

async function load(refresh, withImage) {
  const seq = ++loadSeq;
  const range = $('range').value;
  setStatus('Loading…');
  if (withImage) loadHmi();
  try {
    const url = DATA + '/space-weather?range=' + encodeURIComponent(range) + (refresh ? '&refresh=1' : '');
    const response = await fetch(url);
    if (!response.ok) throw new Error('HTTP ' + response.status);
    const p = await response.json();
    if (seq !== loadSeq) return;
    payload = p;
    render(p);
    evaluateAlerts(p);
    let text = 'Data fetched at ' + fmt(p.fetchedAt) + ' – range ' + fmt(p.requestedRange);
    if (p.availableRange && p.availableRange !== p.requestedRange) text += ' (shown: ' + p.availableRange + ')';
    setStatus(text);
  } catch (e) {
    if (seq === loadSeq) setStatus('Error: the data could not be loaded (' + e.message + ').');
  }
}

function render(p) {
  fields($('metrics'), p.metrics, [
    ['kp', 'Kp'], ['kpTime', 'Kp time'], ['kpStatus', 'Kp status'], ['kpSource', 'Kp source'],
    ['hp30', 'Hp30'], ['hp30Time', 'Hp30 time'], ['hp30Status', 'Hp30 status'],
    ['speed', 'Solar wind speed (km/s)'], ['speedTime', 'Speed time'],
    ['bz', 'Bz (nT)'], ['bt', 'Bt (nT)'], ['magTime', 'Magnetic field time']]);
  const q = p.dataQuality || {};
  table($('data-quality'), [[r => r[0], 'Channel'], [r => r[1].status, 'Status'], [r => r[1].ageMinutes, 'Age (min)']],
    Object.keys(q).map(k => [k, q[k] || {}]));
  renderXray(Array.isArray(p.xray) ? p.xray : []);
  table($('flares'), [['time', 'Peak'], ['flareClass', 'Class'], ['flux', 'Flux (W/m²)'], ['beginTime', 'Begin'], ['endTime', 'End'], ['satellite', 'GOES']], p.flares);
  table($('kp-forecast'), [['time', 'Time'], ['kp', 'Kp'], ['scale', 'Scale']], p.kpForecast);
  const o = p.outlook27 || {};
  $('outlook-issued').textContent = 'Issued: ' + fmt(o.issued) + ' (' + fmt(o.issuedAt) + '), ' + fmt(o.source);
  table($('outlook27'), [['date', 'Date'], ['solarFlux', 'Solar flux (10.7 cm)'], ['ap', 'Ap'], ['kp', 'Largest Kp']], o.points);
  fields($('solar-summary'), p.solarSummary, [['sunspotNumber', 'Sunspot number'], ['solarFlux', 'Solar flux (10.7 cm, sfu)'], ['time', 'Time']]);
  fields($('shock'), p.shock);
  fields($('high-speed-stream'), p.highSpeedStream);
  renderAurora(p.aurora);
  table($('cmes'), [['startTime', 'Start'], ['speed', 'Speed (km/s)'], ['type', 'Type'], ['halfAngle', 'Half angle'],
    ['halo', 'Halo'], ['earthAligned', 'Earth aligned'], ['impact', 'Impact'], ['arrivalTime', 'Arrival'],
    ['kpMax', 'Kp max'], ['status', 'Status'], ['interaction', 'Interaction'], ['interactsWith', 'With'],
    ['sourceLocation', 'Location'], ['activeRegion', 'Region'], ['id', 'Id']], p.cmes);
  table($('solar-events'), [['time', 'Peak'], ['flareClass', 'Class'], ['activeRegion', 'Active region'], ['sourceLocation', 'Location'], ['id', 'Id']], p.solarEvents);
  table($('source-status'), [['source', 'Source'], ['status', 'Status'], ['lastSuccess', 'Last success'], ['lastFailure', 'Last failure'],
    ['durationMilliseconds', 'Duration (ms)'], ['error', 'Error']], p.sourceStatus);
}

function renderXray(series) {
  const points = series.filter(s => s && s.flux > 0 && !isNaN(Date.parse(s.time)));
  const last = points[points.length - 1];
  $('xray-latest').textContent = last
    ? 'Latest: ' + fmt(last.flux) + ' W/m² at ' + fmt(last.time)
    : 'No X-ray data.';
  const c = $('xray-plot'), g = c.getContext('2d'), w = c.width, h = c.height, left = 30, bottom = 20;
  g.clearRect(0, 0, w, h);
  const y = f => (h - bottom) * (-2 - Math.log10(f)) / 7; // log10 flux from -2 (top) to -9
  g.font = '12px sans-serif';
  g.strokeStyle = '#ccc';
  g.fillStyle = '#000';
  ['A', 'B', 'C', 'M', 'X'].forEach((letter, i) => {
    const yy = y(Math.pow(10, i - 8));
    g.beginPath(); g.moveTo(left, yy); g.lineTo(w, yy); g.stroke();
    g.fillText(letter, 8, yy - 3);
  });
  if (points.length < 1) return;
  const t0 = Date.parse(points[0].time), t1 = Date.parse(last.time), span = Math.max(1, t1 - t0);
  const x = s => left + (w - left - 5) * (Date.parse(s.time) - t0) / span;
  g.strokeStyle = '#c00';
  g.beginPath();
  points.forEach((s, i) => { i ? g.lineTo(x(s), y(s.flux)) : g.moveTo(x(s), y(s.flux)); });
  g.stroke();
  g.fillText(fmt(points[0].time), left, h - 5);
  const lastLabel = fmt(last.time);
  g.fillText(lastLabel, w - g.measureText(lastLabel).width - 5, h - 5);
}

function distanceKm(lat1, lon1, lat2, lon2) {
  const r = Math.PI / 180;
  const a = Math.sin((lat2 - lat1) * r / 2) ** 2 +
    Math.cos(lat1 * r) * Math.cos(lat2 * r) * Math.sin((lon2 - lon1) * r / 2) ** 2;
  return 2 * 6371 * Math.asin(Math.min(1, Math.sqrt(a)));
}

function auroraPoints(aurora) {
  const points = aurora && Array.isArray(aurora.points) ? aurora.points : [];
  return points.filter(p => Array.isArray(p) && p.length >= 3 && p.slice(0, 3).every(Number.isFinite));
}

// Distance from the observer to the nearest point whose probability is at least MIN_PROBABILITY,
// or null when there is none.
function nearestAuroraKm(aurora) {
  let best = null;
  auroraPoints(aurora).forEach(([lon, lat, probability]) => {
    if (probability < MIN_PROBABILITY) return;
    const d = distanceKm(OBSERVER.lat, OBSERVER.lon, lat, lon);
    if (best === null || d < best) best = d;
  });
  return best;
}

function renderAurora(aurora) {
  const a = aurora || {};
  const points = auroraPoints(a);
  $('aurora-info').textContent = 'Observation: ' + fmt(a.observationTime) + ', forecast: ' + fmt(a.forecastTime) +
    ', source: ' + fmt(a.source) + ', points: ' + points.length + '. Map: 30° N to 90° N; red dot: observer (Budapest).';
  const c = $('aurora-map'), g = c.getContext('2d'), w = c.width, h = c.height;
  const x = lon => ((lon > 180 ? lon - 360 : lon) + 180) / 360 * w;
  const y = lat => (90 - lat) / 60 * h;
  g.clearRect(0, 0, w, h);
  g.fillStyle = '#fff';
  g.fillRect(0, 0, w, h);
  const cell = Math.max(2, w / 360);
  points.forEach(([lon, lat, probability]) => {
    if (probability <= 0 || lat < 30) return;
    g.fillStyle = 'rgba(0,160,0,' + Math.min(1, 0.15 + probability / 50) + ')';
    g.fillRect(x(lon) - cell / 2, y(lat) - cell / 2, cell, cell);
  });
  if (mapFeatures) {
    g.strokeStyle = '#555';
    g.lineWidth = 0.5;
    g.beginPath();
    mapFeatures.forEach(f => {
      const geometry = f && f.geometry;
      if (!geometry) return;
      const polygons = geometry.type === 'Polygon' ? [geometry.coordinates] : geometry.type === 'MultiPolygon' ? geometry.coordinates : [];
      // A jump of more than 180° in longitude crosses the map edge: it starts a new line.
      polygons.forEach(polygon => polygon.forEach(ring => ring.forEach(([lon, lat], i) => {
        i && Math.abs(lon - ring[i - 1][0]) <= 180 ? g.lineTo(x(lon), y(lat)) : g.moveTo(x(lon), y(lat));
      })));
    });
    g.stroke();
  }
  g.fillStyle = '#d00';
  g.beginPath();
  g.arc(x(OBSERVER.lon), y(OBSERVER.lat), 4, 0, 2 * Math.PI);
  g.fill();
}

function evaluateAlerts(p) {
  const fetched = Date.parse(p.fetchedAt);
  const dataStale = !(Date.now() - fetched <= STALE_MS);
  const quality = p.dataQuality || {};
  const fresh = key => !!(quality[key] && quality[key].status === 'fresh');
  const shock = p.shock || {};
  const nearest = nearestAuroraKm(p.aurora);
  const inReach = nearest !== null && nearest <= VIEWING_RANGE_KM + MARGIN_KM;
  consecutiveReadings = inReach ? consecutiveReadings + 1 : 0;

  let coupled = null;
  if (Number.isFinite(shock.bz) && Number.isFinite(shock.score)) {
    coupled = {
      type: 'alert', kind: 'coupled-l1', dataStale,
      windFresh: fresh('solarWind'), magneticFresh: fresh('magnetic'),
      sourceAligned: shock.sourceAligned === true, shockScore: shock.score, bz: shock.bz
    };
  }
  const reach = {
    type: 'alert', kind: 'aurora-reach', dataStale,
    auroraFresh: fresh('aurora'), kpFresh: fresh('kp'),
    consecutiveReadings, nearestDistanceKm: nearest, viewingRangeKm: VIEWING_RANGE_KM
  };
  const now = {
    'coupled-l1': !!coupled && !coupled.dataStale && coupled.windFresh && coupled.magneticFresh &&
      coupled.sourceAligned && coupled.shockScore >= 40 && coupled.bz < 0,
    'aurora-reach': !reach.dataStale && reach.auroraFresh && reach.kpFresh && reach.consecutiveReadings >= 2 &&
      Number.isFinite(nearest) && nearest <= VIEWING_RANGE_KM + MARGIN_KM && Number.isFinite(VIEWING_RANGE_KM)
  };
  const wasStanding = standing['coupled-l1'] || standing['aurora-reach'];
  if (now['coupled-l1'] && !standing['coupled-l1']) post(coupled);
  if (now['aurora-reach'] && !standing['aurora-reach']) post(reach);
  standing = now;
  const anyStanding = now['coupled-l1'] || now['aurora-reach'];
  if (wasStanding && !anyStanding) post({ type: 'alert-clear' });

  const names = [];
  if (now['coupled-l1']) names.push('Coupled L1 alert: a shock with southward Bz is arriving at L1.');
  if (now['aurora-reach']) names.push('Aurora reach alert: the aurora may be visible low on the northern horizon.');
  $('alert-state').textContent = names.length ? names.join(' ') : 'No alert.';
  $('alert-inputs').textContent = 'Nearest aurora point (≥' + MIN_PROBABILITY + ' %): ' +
    (nearest === null ? 'none' : Math.round(nearest) + ' km') + ' from the observer; viewing range ' +
    VIEWING_RANGE_KM + ' km; readings in range in a row: ' + consecutiveReadings +
    (dataStale ? '; data is older than 15 minutes' : '') + '.';
  const alarm = $('alarm');
  if (anyStanding) {
    if (alarm.paused) alarm.play().catch(() => {});
  } else {
    alarm.pause();
    alarm.currentTime = 0;
  }
}

async function loadHmi() {
  try {
    const response = await fetch(DATA + '/hmi-image');
    if (!response.ok) throw new Error('HTTP ' + response.status);
    const url = URL.createObjectURL(await response.blob());
    $('hmi').src = url;
    if (hmiUrl) URL.revokeObjectURL(hmiUrl);
    hmiUrl = url;
    $('hmi-status').textContent = '';
  } catch (e) {
    $('hmi-status').textContent = 'The image could not be loaded.';
  }
}

async function loadDocumentation() {
  try {
    const response = await fetch(DATA + '/documentation');
    if (!response.ok) throw new Error('HTTP ' + response.status);
    $('documentation-contents').textContent = await response.text();
  } catch (e) {
    $('documentation-contents').textContent = 'The documentation could not be loaded.';
  }
}

async function loadMap() {
  try {
    const response = await fetch('natural-earth-50m.geojson');
    if (!response.ok) throw new Error('HTTP ' + response.status);
    const map = await response.json();
    mapFeatures = Array.isArray(map.features) ? map.features : [];
  } catch (e) {
    mapFeatures = null;
  }
  renderAurora(payload && payload.aurora);
}

function exportCsv() {
  const series = payload && Array.isArray(payload.xray) ? payload.xray : [];
  if (series.length === 0) {
    setStatus('There is no X-ray data to export.');
    return;
  }
  const lines = ['time,flux'].concat(series.map(s => s.time + ',' + s.flux));
  const url = URL.createObjectURL(new Blob([lines.join('\r\n') + '\r\n'], { type: 'text/csv' }));
  const a = document.createElement('a');
  a.href = url;
  a.download = 'xray-' + (RANGE_KEYS[payload.requestedRange] || 'data') + '.csv';
  document.body.appendChild(a);
  a.click();
  a.remove();
  setTimeout(() => URL.revokeObjectURL(url), 60000);
}

function applySettings(m) {
  if (Number.isFinite(m.zoomFactor)) $('zoom').value = m.zoomFactor;
  if (typeof m.startHidden === 'boolean') $('start-hidden').checked = m.startHidden;
  if (typeof m.hasNasaApiKey === 'boolean') $('key-state').textContent = m.hasNasaApiKey ? 'A key is saved.' : 'No key is saved.';
}

function saveSettings() {
  const status = $('settings-status');
  if (!bridge) {
    status.textContent = 'Settings can only be saved in the desktop window.';
    return;
  }
  const zoomFactor = Number($('zoom').value);
  if (!(zoomFactor >= 0.8 && zoomFactor <= 1.5)) {
    status.textContent = 'The zoom must be between 0.8 and 1.5.';
    return;
  }
  const message = { type: 'settings', zoomFactor, startHidden: $('start-hidden').checked };
  const key = $('nasa-key').value.trim();
  if (key) message.nasaApiKey = key;
  else if ($('clear-key').checked) message.nasaApiKey = '';
  post(message);
  $('nasa-key').value = '';
  $('clear-key').checked = false;
  status.textContent = 'Saved.';
}

$('range').addEventListener('change', () => load(false, false));
$('refresh').addEventListener('click', () => load(true, true));
$('export-csv').addEventListener('click', exportCsv);
$('save-settings').addEventListener('click', saveSettings);
$('hmi').addEventListener('error', () => { $('hmi-status').textContent = 'The image could not be loaded.'; });
if (bridge) {
  bridge.addEventListener('message', event => {
    let m = event.data;
    if (typeof m === 'string') {
      try { m = JSON.parse(m); } catch (e) { return; }
    }
    if (m && m.type === 'settings') applySettings(m);
  });
} else {
  $('key-state').textContent = 'Settings are available in the desktop window only.';
}
load(false, false);
loadMap();
loadDocumentation();
setInterval(() => load(false, true), REFRESH_MS);
