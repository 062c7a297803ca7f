// The setup page: the browser source's address, the session and its start, and the layout editor for the eight boxes.
var EDITOR_SCALE = 0.5;
var editor = document.getElementById('editor');
var message = document.getElementById('message');
var scaleInput = document.getElementById('scale');
var boxes = {}, selected = null, dragging = null;

document.getElementById('address').textContent = location.origin + '/overlay';

function show(text) { message.textContent = text; }

function post(path, body) {
  return fetch(path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: body === undefined ? undefined : JSON.stringify(body) })
    .then(function (response) {
      return response.text().then(function (text) { if (!response.ok) throw new Error(response.status + ': ' + text); return text; });
    });
}

function state() {
  return fetch('/state', { cache: 'no-store' }).then(function (response) { return response.json(); });
}

function drawSession(session) {
  var text = 'No session: the overlay was started without a data folder.';
  if (session) {
    var player = session.player ? session.player.riotId + ' · ' : 'No player yet · ';
    text = player + session.rowCount + (session.rowCount === 1 ? ' game' : ' games') +
      (session.delta !== null && session.delta !== undefined ? ' · ' + (session.delta > 0 ? '+' : '') + session.delta : '') +
      (session.broadcasting ? ' · broadcasting' : '') + ' · ' + session.status;
  }
  document.getElementById('session').textContent = text;
}

function drawBoxes() {
  editor.textContent = '';
  Object.keys(boxes).forEach(function (id) {
    var node = document.createElement('div');
    node.className = 'box edit ' + (id === selected ? 'selected' : '');
    node.textContent = id;
    placeBox(node, id, boxes[id], EDITOR_SCALE);
    node.addEventListener('pointerdown', function (event) {
      selected = id;
      scaleInput.value = boxes[id][2];
      document.getElementById('selected').textContent = id;
      dragging = { id: id, x: event.clientX, y: event.clientY, box: boxes[id].slice() };
      node.setPointerCapture(event.pointerId);
      drawBoxes();
    });
    editor.appendChild(node);
  });
}

function clamp(id, box) {
  var size = BOX_SIZES[id];
  box[0] = Math.round(Math.max(0, Math.min(1920 - size[0] * box[2], box[0])));
  box[1] = Math.round(Math.max(0, Math.min(1080 - size[1] * box[2], box[1])));
  return box;
}

document.addEventListener('pointermove', function (event) {
  if (!dragging) return;
  var box = dragging.box.slice();
  box[0] += (event.clientX - dragging.x) / EDITOR_SCALE;
  box[1] += (event.clientY - dragging.y) / EDITOR_SCALE;
  boxes[dragging.id] = clamp(dragging.id, box);
  placeBox(editor.children[Object.keys(boxes).indexOf(dragging.id)], dragging.id, boxes[dragging.id], EDITOR_SCALE);
});
document.addEventListener('pointerup', function () { dragging = null; });

scaleInput.addEventListener('input', function () {
  if (!selected) return;
  var box = boxes[selected].slice();
  box[2] = Number(scaleInput.value);
  boxes[selected] = clamp(selected, box);
  drawBoxes();
});

function loadLayout() {
  return state().then(function (current) { boxes = current.settings.boxes; drawBoxes(); drawSession(current.session); });
}

document.getElementById('save').addEventListener('click', function () {
  post('/layout/save', boxes).then(function () { show('Layout saved.'); return loadLayout(); }, function (error) { show('Could not save the layout: ' + error.message); });
});
document.getElementById('reset').addEventListener('click', function () {
  post('/layout/reset').then(function () { show('Layout reset.'); return loadLayout(); }, function (error) { show('Could not reset the layout: ' + error.message); });
});
document.getElementById('start').addEventListener('click', function () {
  post('/session/start').then(function () { show('Session started.'); }, function (error) { show('Could not start the session: ' + error.message); });
});

loadLayout().catch(function (error) { show('The overlay is not answering: ' + error.message); });
setInterval(function () { state().then(function (current) { drawSession(current.session); }).catch(function () { }); }, 2000);
