// The OBS browser source: draws what /state holds at the boxes of settings.boxes, and inside OBS reports the stream state.
var canvas = document.getElementById('canvas');
var roundsWanted = true;

function element(tag, className, text) {
  var node = document.createElement(tag);
  if (className) node.className = className;
  if (text !== undefined && text !== null) node.textContent = text;
  return node;
}

function image(source, className) {
  var node = element('img', className);
  node.src = source;
  node.alt = '';
  return node;
}

function box(id, settings) {
  var node = element('div', 'box ' + (id.indexOf('round') === 0 ? 'round' : id));
  placeBox(node, id, settings.boxes[id]);
  canvas.appendChild(node);
  return node;
}

function badges(keys) {
  var row = element('div', 'badges');
  (keys || []).slice(0, 5).forEach(function (key) { row.appendChild(image('/assets/badge-' + key + '.png', 'badge')); });
  return row;
}

// The division crest and the regional rank of a player, then the given text.
function rankLine(className, player, after) {
  var line = element('div', className);
  line.appendChild(image('/assets/rank-' + (player.division || 'unranked').toLowerCase() + '.png', 'crest'));
  line.appendChild(element('span', null, (player.playerRank ? '#' + player.playerRank + ' ' : 'Unranked ') + String(player.region || '').toUpperCase() + after));
  return line;
}

function ordinal(place) { return place + (place === 1 ? 'st' : place === 2 ? 'nd' : place === 3 ? 'rd' : 'th'); }

function signed(value) { return value > 0 ? '+' + value : String(value); }

function drawPlayer(node, player, session) {
  node.appendChild(element('div', 'name', player.riotId));
  node.appendChild(rankLine('rating', player, ' · ' + player.rating));
  node.appendChild(badges(player.badges));
  node.appendChild(element('div', 'detail', 'Session: ' + session.rowCount + (session.rowCount === 1 ? ' game' : ' games')));
  var recent = element('div', 'recent');
  session.recent.forEach(function (row) { recent.appendChild(element('span', row.change >= 0 ? 'up' : 'down', ordinal(row.placing) + ' ' + signed(row.change))); });
  node.appendChild(recent);
  if (session.delta !== null && session.delta !== undefined)
    node.appendChild(element('div', session.delta >= 0 ? 'delta up' : 'delta down', signed(session.delta) + ' over ' + session.gameCount + (session.gameCount === 1 ? ' game' : ' games')));
  node.appendChild(element('div', 'status', session.status));
}

function drawProjection(node, changes, possible) {
  node.appendChild(element('div', 'title', 'If you place'));
  var grid = element('div', 'places');
  for (var index = 0; index < 6; index++) {
    var cell = element('div', possible[index] ? 'place' : 'place impossible');
    cell.appendChild(element('div', 'ordinal', ordinal(index + 1)));
    cell.appendChild(element('div', !possible[index] ? 'change' : changes[index] > 0 ? 'change up' : changes[index] < 0 ? 'change down' : 'change', possible[index] ? signed(changes[index]) : '—'));
    grid.appendChild(cell);
  }
  node.appendChild(grid);
}

function drawRoundPlayer(node, player) {
  node.appendChild(element('div', 'name', player.riotId));
  var champion = element('div', 'champion', player.champion);
  champion.appendChild(badges(player.anonymous ? [] : player.badges));
  node.appendChild(champion);
  if (player.anonymous) { node.appendChild(element('div', 'rank', player.identityPending ? 'Waiting for team evidence' : 'Streamer Mode')); return; }
  node.appendChild(rankLine('rank', player, ''));
  node.appendChild(element('div', 'detail', player.globalRating ? 'Global Rating ' + player.globalRating : 'VelneRel Rating ' + player.rating));
}

function draw(state) {
  var settings = state.settings;
  roundsWanted = settings.rounds;
  canvas.textContent = '';
  if (settings.player && state.session && state.session.player) drawPlayer(box('player', settings), state.session.player, state.session);
  if (settings.projections && state.active && state.projectedChanges) drawProjection(box('projections', settings), state.projectedChanges, state.possiblePlacements);
  if (state.tab) {
    var slots = [0, 0];
    state.roundPlayers.forEach(function (player) {
      var slot = player.side * 3 + slots[player.side]++;
      if (slot < 6 && slots[player.side] <= 3) drawRoundPlayer(box('round' + slot, settings), player);
    });
  }
}

function poll() {
  fetch(roundsWanted ? '/state?rounds=1' : '/state', { cache: 'no-store' })
    .then(function (response) { return response.ok ? response.json() : null; })
    .then(function (state) { if (state) draw(state); })
    .catch(function () { })
    .then(function () { setTimeout(poll, 500); });
}
poll();

if (window.obsstudio) {
  var clientId = crypto.randomUUID();
  var sequence = 0, startedPending = false;
  window.addEventListener('obsStreamingStarted', function () { startedPending = true; });
  setInterval(function () {
    window.obsstudio.getStatus(function (status) {
      var started = startedPending;
      startedPending = false;
      fetch('/obs/status', { method: 'POST', headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify({ clientId: clientId, streaming: !!(status && status.streaming), sequence: ++sequence, started: started }) });
    });
  }, 2000);
}
