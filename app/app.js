'use strict';
// Interface de Riftplay : pages simples qui lisent l'API JSON locale (aucune bibliothèque).
const $ = s => document.querySelector(s);
const h = s => String(s == null ? '' : s).replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const SPLASH = 'https://ddragon.leagueoflegends.com/cdn/img/champion/splash/';
let S = {}, R = {}, G = null, games = [], view = 'hist', stopped = false, busyT, msgT;

async function call(path, opt) {
  let r, j = {};
  try { r = await fetch(path, opt); } catch (e) { return { error: 'Riftplay ne répond pas.' }; }
  try { j = await r.json(); } catch (e) { }
  if (!r.ok && !Array.isArray(j) && !j.error) j.error = 'Échec (' + r.status + ').';
  return j;
}
const get = p => call(p);
// Chaque POST porte l'en-tête exigé par le serveur.
const post = (p, b, raw) => call(p, { method: 'POST', headers: { 'X-Riftplay': '1' }, body: raw ? b : JSON.stringify(b || {}) });

// Routes de l'éditeur (/api/edit/…), réunies ici.
const EDIT = {
  status: () => get('/api/edit/moteur'),
  download: () => post('/api/edit/moteur/telecharger'),
  montage: (id, n) => post('/api/edit/montage', { id, clip: n }),
  resume: id => post('/api/edit/resume', { id }),
  job: j => get('/api/edit/etat?job=' + encodeURIComponent(j))
};

function say(t, bad) {
  const m = $('#msg');
  m.textContent = t; m.className = bad ? 'err' : ''; m.style.display = 'block';
  clearTimeout(msgT); msgT = setTimeout(() => m.style.display = 'none', 6000);
}
function res(j, okText) {
  if (j.error || j.ok === false) { say(j.error || 'Échec.', true); return false; }
  if (okText) say(okText);
  return true;
}
const mmss = t => { t = Math.max(0, Math.round(t || 0)); return Math.floor(t / 60) + ':' + String(t % 60).padStart(2, '0'); };
const when = id => id ? id.slice(8, 10) + '/' + id.slice(5, 7) + '/' + id.slice(0, 4) + ' ' + id.slice(11, 13) + 'h' + id.slice(14, 16) : '';
const kda = k => k ? k.k + '/' + k.d + '/' + k.a : '';
const mo = n => (n / 1048576).toFixed(1) + ' Mo';
const RES = { Win: 'Victoire', Lose: 'Défaite' };
const LOL = { absent: 'jeu fermé', client: 'client ouvert', chargement: 'chargement', jeu: 'en game', fin: 'game terminée', 'ignoré': 'mode ignoré', spectateur: 'spectateur' };
const EVN = { GameStart: 'Début', MinionsSpawning: 'Sbires', FirstBrick: 'Première tour', FirstBlood: 'Premier sang', ChampionKill: 'Kill', Multikill: 'Multikill', Ace: 'Ace', TurretKilled: 'Tour détruite', InhibKilled: 'Inhibiteur détruit', DragonKill: 'Dragon', HeraldKill: 'Héraut', BaronKill: 'Baron', GameEnd: 'Fin' };

// ---- État (sondé) et historique ----
async function poll() {
  if (stopped) return;
  const s = await get('/api/etat');
  if (s.error) { $('#st').innerHTML = '<span class="err">' + h(s.error) + '</span>'; return; }
  const changed = (S.game && S.game.id) !== (s.game && s.game.id);
  S = s;
  const g = s.game, u = s.update || {};
  $('#st').innerHTML = [
    'LoL : ' + h(LOL[s.lol] || s.lol),
    'OBS : <span class="' + (s.obsError ? 'err' : '') + '">' + h(s.obs) + (s.obsError ? ' — ' + h(s.obsError) : '') + '</span>'
      + (s.obsConfigured ? '' : ' <a onclick="obsCfg()">configurer</a>'),
    g ? 'Game : <b>' + h(g.champion || '?') + '</b> ' + mmss(g.gameTime) + ' ' + kda(g.kda) + (g.rec ? ' <b class="err">● REC</b>' : ' (vidéo ' + h(g.videoStatus) + ')')
      + (g.videoError && !(s.obsError && g.videoError.includes(s.obsError)) ? ' <span class="err">' + h(g.videoError) + '</span>' : '') : '',
    'v' + h(s.version) + (u.available ? ' <a onclick="show(\'set\')">mise à jour ' + h(u.available) + '</a>' : '') + (s.test ? ' (test)' : ''),
    s.freeGb >= 0 ? '<span title="' + h(s.videosDir) + '">' + s.freeGb.toFixed(1) + ' Go libres</span>' : '',
    s.moments ? 'Moments forts : ' + h(s.moments) : ''
  ].filter(x => x).map(x => '<span>' + x + '</span>').join('');
  if (changed) loadList();
}

async function loadList() {
  const l = await get('/api/parties');
  if (!Array.isArray(l)) return;
  games = l;
  $('#list').innerHTML = l.map(g => `<div class="g${G && G.id === g.id ? ' on' : ''}" onclick="openGame('${g.id}')">
    ${g.star ? '<span class="on2">★</span> ' : ''}<b>${h(g.champion || g.mode || '?')}</b> ${kda(g.kda)} ${g.live ? '<b class="err">● en cours</b>' : h(RES[g.result] || '')}
    <br><small>${when(g.id)} · ${h(g.mode)} · ${mmss(g.duration)} · vidéo ${h(g.video.status)}${g.clips ? ' · ' + g.clips + ' clip(s)' : ''}${g.highlights > 0 ? ' · ' + g.highlights + ' moment(s)' : ''}${g.hasNotes ? ' · notes' : ''}</small></div>`).join('')
    || '<p class="dim" style="padding:10px">Aucune partie enregistrée.</p>';
  if (R.theme === 'champion') applyTheme();
}

// ---- Une partie ----
async function openGame(id) {
  const g = await get('/api/partie/' + id);
  if (!res(g)) return;
  if (!G || G.id !== id) $('#view').scrollTop = 0;
  G = g; view = 'game';
  const v = g.video || {};
  $('#view').innerHTML = `<div id="g-head"></div>
  <div class="top"><div class="box">${v.status === 'ok' ? `<video id="vid" controls preload="metadata" src="/video/${id}"></video>
    <small>Touche R : recule de ${R.seekBack} s.</small>` : `<p class="dim">Vidéo ${h(v.status)}. ${h(v.error)}</p>`}</div><div class="box ev" id="g-ev"></div></div>
  <div class="${R.featClips || R.featEdit ? 'cols' : ''}"><div>
    <div class="box" id="g-clips"${R.featClips ? '' : ' hidden'}><h3>Clips</h3><div id="ff"></div>
      <div class="row">Début <input id="c-s" type="number" step="0.1" style="width:80px"><button onclick="cpos('c-s')">= position</button>
        Fin <input id="c-e" type="number" step="0.1" style="width:80px"><button onclick="cpos('c-e')">= position</button></div>
      <div class="row"><select id="c-f"><option value="169">16/9</option><option value="916">9/16 (TikTok)</option></select>
        <select id="c-y"><option value="mix">mixte</option><option value="zoom">zoom</option><option value="flou">fond flou</option></select>
        <select id="c-q"><option value="discord">Discord (10 Mo)</option><option value="hq">Haute qualité</option></select>
        <select id="c-t"><option value="1">Piste audio 1</option><option value="2">Piste audio 2</option></select>
        <input id="c-l" placeholder="Titre" size="14"><button onclick="mkClip()">Créer le clip</button></div>
      <small class="dim">Sans début ni fin : les 20 s avant la position de la vidéo.</small>
      <div id="cjob"></div><div id="clist"></div><video id="cvid" controls hidden></video></div>
    <div class="box" id="g-hl"${R.featClips ? '' : ' hidden'}></div>
    <div class="box" id="g-ed"${R.featEdit ? '' : ' hidden'}><h3>Montage</h3><div id="eng"></div>
      <div class="row"><button onclick="resume()">Résumé du match</button><small>Montage d'un clip : bouton « Montage » de la liste des clips.</small></div><div id="ejob"></div></div>
  </div><div>
    <div class="box" id="g-notes"></div><div class="box" id="g-mk"></div><div class="box" id="g-pl"></div>
  </div></div>`;
  drawGame();
  if (R.featClips) ffmpeg();
  if (R.featEdit) engine();
  loadList();
}
async function reloadGame() { const g = G && await get('/api/partie/' + G.id); if (g && !g.error && view === 'game') { G = g; drawGame(); loadList(); } }
async function patch(b, ok) { const g = await post('/api/partie/' + G.id, b); if (res(g, ok)) { G = g; drawGame(); loadList(); } }

function drawGame() {
  const g = G, id = g.id, o = offs();
  $('#g-head').innerHTML = `<h2>${h(g.champion || '?')} — ${h(g.mode)} — ${when(id)}</h2>
  <div class="row">${h(RES[g.result] || g.status)} · ${kda(g.kda)}${g.kda ? ' · ' + g.kda.cs + ' cs' : ''} · ${mmss(g.duration)}
    <button onclick="patch({star: ${!g.star}})">${g.star ? '★ Retirer l\'étoile' : '☆ Étoile'}</button>
    <button onclick="reveal({id: '${id}'})">Ouvrir le dossier</button>
    <select id="del"><option value="video">Supprimer la vidéo seule</option><option value="tout">Supprimer la partie (garder les clips)</option><option value="clips">Supprimer la partie et ses clips</option></select>
    <button onclick="delGame()">Supprimer</button></div>`;
  const n = g.notes || {};
  $('#g-notes').innerHTML = `<h3>Notes</h3><textarea id="note" placeholder="Note sur la partie">${h(g.note)}</textarea>
    ${Object.keys(n).map(k => `<div class="row"><b>${h(k)}</b><input class="nc" data-k="${h(k)}" value="${h(n[k])}" style="flex:1"></div>`).join('')}
    <div class="row"><input id="nk" placeholder="Catégorie (ex. laning)" size="16"><input id="nt" placeholder="Texte" style="flex:1"></div>
    <button onclick="saveNotes()">Enregistrer les notes</button>`;
  $('#g-mk').innerHTML = '<h3>Repères</h3>' + (g.custom || []).map((m, i) => `<div><a onclick="seek(${m.t})">${mmss(m.t)}</a> ${h(m.text)} <a onclick="delMark(${i})" title="Supprimer">✕</a></div>`).join('')
    + '<div class="row"><input id="mk" placeholder="Texte du repère" style="flex:1"><button onclick="addMark()">Repère à la position de la vidéo</button></div>';
  $('#g-ev').innerHTML = '<h3>Événements</h3>' + (g.events || []).map(e => `<div><a onclick="seek(${e.EventTime - o})">${mmss(e.EventTime)}</a> ${h(EVN[e.EventName] || e.EventName)}
    ${h([e.KillerName, e.VictimName && '→ ' + e.VictimName, e.KillStreak && '×' + e.KillStreak, e.DragonType, RES[e.Result] || e.Result].filter(x => x).join(' '))}</div>`).join('');
  $('#g-pl').innerHTML = '<h3>Joueurs</h3><table><tr><th>Équipe</th><th>Champion</th><th>Joueur</th><th>K/D/A</th><th>CS</th><th>Niv.</th></tr>'
    + (g.players || []).map(p => { const s = p.scores || {}; return `<tr><td>${p.team === 'ORDER' ? 'Bleue' : 'Rouge'}</td><td>${h(p.champion)}</td><td>${h(p.riotId || p.summonerName)}${p.isBot ? ' (bot)' : ''}</td><td>${s.kills}/${s.deaths}/${s.assists}</td><td>${s.cs}</td><td>${p.level}</td></tr>`; }).join('') + '</table>';
  if (R.featClips) { clips(); hl(); }
}
const offs = () => { const v = G.video || {}; return v.offset != null ? v.offset : (v.gameTimeAtStart || 0); };
const pos = () => { const v = $('#vid'); return v ? v.currentTime : 0; };
function seek(t) { const v = $('#vid'); if (v) { v.currentTime = Math.max(0, t); v.play(); } }

function saveNotes() {
  const n = {};
  document.querySelectorAll('.nc').forEach(i => n[i.dataset.k] = i.value);
  const k = $('#nk').value.trim();
  if (k) n[k] = $('#nt').value;
  patch({ note: $('#note').value, notes: n }, 'Notes enregistrées.');
}
function addMark() {
  const t = pos();
  patch({ custom: (G.custom || []).concat({ id: Date.now().toString(36), t, text: $('#mk').value }) }, 'Repère ajouté à ' + mmss(t) + '.');
}
function delMark(i) { const c = (G.custom || []).slice(); c.splice(i, 1); patch({ custom: c }, 'Repère supprimé.'); }
async function delGame() {
  const m = $('#del').value;
  if (!confirm(m === 'video' ? 'Supprimer la vidéo de cette partie ?' : 'Supprimer cette partie de l\'historique' + (m === 'clips' ? ' avec ses clips ?' : ' (les clips restent) ?'))) return;
  if (!res(await post('/api/partie/' + G.id + '/supprimer', { mode: m === 'video' ? 'video' : 'tout', clips: m === 'clips' }), 'Supprimé.')) return;
  if (m === 'video') openGame(G.id);
  else { G = null; $('#view').innerHTML = '<p class="dim">Partie supprimée.</p>'; loadList(); }
}
async function reveal(b) { const r = await post('/api/ouvrir', b); say(r.error ? 'Impossible d\'ouvrir le dossier de ce fichier.' : 'Dossier ouvert.', !!r.error); }

// ---- Clips et FFmpeg ----
async function ffmpeg(go) {
  const f = go ? await post('/api/ffmpeg/telecharger') : await get('/api/ffmpeg'), b = $('#ff');
  if (!b) return;
  const busy = f.state === 'téléchargement' || f.state === 'extraction';
  b.innerHTML = f.installed ? '<small class="ok">FFmpeg est installé.</small>'
    : busy ? `FFmpeg : ${h(f.state)} <progress max="${f.total > 0 ? f.total : 1}" value="${f.total > 0 ? f.bytes : 0}"></progress> ${mo(f.bytes)}${f.total > 0 ? ' / ' + mo(f.total) : ''}`
    : `<p>Pour couper des clips, Riftplay télécharge une fois FFmpeg (build « essentials » de gyan.dev, environ 100 Mo, empreinte SHA-256 vérifiée).</p>
      ${f.error ? `<p class="err">${h(f.error)}</p>` : ''}<button onclick="ffmpeg(1)">${f.consent ? 'Télécharger FFmpeg' : 'J\'accepte : télécharger FFmpeg'}</button>`;
  if (busy) setTimeout(ffmpeg, 1000);
}
function cpos(f) { $('#' + f).value = pos().toFixed(1); }
async function mkClip() {
  const p = pos(), s = $('#c-s').value, e = $('#c-e').value;
  const r = await post('/api/clip', { id: G.id, start: s === '' ? Math.max(0, p - 20) : +s, end: e === '' ? p : +e, format: $('#c-f').value,
    style: $('#c-y').value, quality: $('#c-q').value, track: +$('#c-t').value, label: $('#c-l').value });
  if (res(r)) follow(() => get('/api/clip/etat?job=' + r.job), '#cjob', 'Clip');
}
// Suit un travail (clip, montage, résumé) jusqu'à « ok » ou « erreur ».
async function follow(fn, el, what) {
  const j = await fn(), b = $(el);
  if (!b) return;
  const p = Math.round((j.progress || 0) * 100);
  if (j.state === 'ok') { b.innerHTML = `<p class="ok">${what} prêt${j.name ? ' : ' + h(j.name) : ''}.</p><p style="white-space: pre-wrap">${h(j.note)}</p>`; reloadGame(); }
  else if (j.error || j.state === 'erreur' || j.state === 'inconnu') b.innerHTML = `<p class="err">${h(j.error || what + ' : travail ' + j.state + '.')}</p>`;
  else { b.innerHTML = `${what} : ${h(j.step || j.state)} <progress max="100" value="${p}"></progress> ${p} % <small>${h(j.note)}</small>`; setTimeout(() => follow(fn, el, what), 1000); }
}
function clips() {
  $('#clist').innerHTML = (G.clips || []).map((c, n) => `<div class="row"><b>${h(c.label || 'Clip')}</b>
    <small>${mmss(c.start)}–${mmss(c.end)} · ${c.format === '916' ? '9/16' : '16/9'} · ${h(c.style)} · ${h(c.quality)} · ${mo(c.size || 0)}</small>
    <button onclick="playClip(${n})">Lire</button><button onclick="clipAct('copier', ${n}, 'Clip copié : colle-le où tu veux.')">Copier</button>
    <button onclick="reveal({id: '${G.id}', n: ${n}})">Dossier</button><button onclick="clipAct('supprimer', ${n}, 'Clip supprimé.')">Supprimer</button>
    ${R.featEdit ? `<button onclick="montage(${n})">Montage</button>` : ''}</div>`).join('') || '<small class="dim">Aucun clip.</small>';
}
function playClip(n) { const v = $('#cvid'); v.hidden = false; v.src = '/clip/' + G.id + '/' + n; v.play(); }
async function clipAct(a, n, ok) {
  if (a === 'supprimer' && !confirm('Supprimer ce clip ?')) return;
  const r = await post('/api/clip/' + a, { id: G.id, n });
  if (a === 'copier' && r.ok === false) r.error = 'Copie du clip impossible.';
  if (res(r, ok) && a === 'supprimer') reloadGame();
}

// ---- Moments forts ----
function hl() {
  const H = G.highlights, it = (H || {}).items || [];
  $('#g-hl').innerHTML = `<h3>Moments forts</h3><div class="row"><button onclick="detect()">Détecter les moments forts</button>
    <small>${H ? 'Analyse du ' + h((H.at || '').slice(0, 16).replace('T', ' à ')) + (H.voice ? ', avec le micro' : '') : ''}</small></div>`
    + it.map((m, i) => `<div class="row"><span class="on2">${'★'.repeat(m.stars)}${'☆'.repeat(3 - m.stars)}</span>
      <a onclick="seek(${m.start})">${mmss(m.start)}–${mmss(m.end)}</a> ${h(m.title)} <small>${h((m.kinds || []).join(', '))} · score ${m.score}</small>
      <span id="hb${i}">${typeof m.clip === 'number' && m.clip >= 0 ? `<button onclick="playClip(${m.clip})">Lire le clip</button>` : `<button onclick="hlClip(${i})">Couper le clip</button>`}</span></div>`).join('');
  busy();
}
async function detect() {
  say('Analyse en cours…');
  const r = await post('/api/moments/detecter', { id: G.id });
  if (res(r, (r.items || []).length + ' moment(s) fort(s) trouvé(s).')) { G.highlights = r; hl(); loadList(); }
}
async function hlClip(i) { if (res(await post('/api/moments/clip', { id: G.id, i }), 'Découpe du moment lancée.')) busy(1); }
async function busy(again) {
  const id = G && G.id;
  if (!id) return;
  const r = await get('/api/moments/etat?id=' + id), b = r.busy || [];
  if (!G || G.id !== id || view !== 'game') return;
  b.forEach(i => { const e = $('#hb' + i); if (e) e.innerHTML = '<small>découpe en cours…</small>'; });
  clearTimeout(busyT);
  if (b.length) busyT = setTimeout(() => busy(1), 1500);
  else if (again) reloadGame();
}

// ---- Montage (éditeur) ----
async function engine(go) {
  if (go) res(await EDIT.download());
  const e = await EDIT.status(), b = $('#eng');
  if (!b) return;
  const busy = e.state === 'téléchargement';
  b.innerHTML = e.installed ? '<small class="ok">Moteur de sous-titres installé.</small>'
    : busy ? `Moteur de sous-titres : ${h(e.phase)} <progress max="${e.total > 0 ? e.total : 1}" value="${e.total > 0 ? e.bytes : 0}"></progress> ${mo(e.bytes || 0)}${e.total > 0 ? ' / ' + mo(e.total) : ''}`
    : `<p>Les sous-titres demandent le moteur whisper.cpp et son modèle (environ 600 Mo, téléchargés une fois).</p>
      ${e.error ? `<p class="err">${h(e.error)}</p>` : ''}<button onclick="engine(1)">Télécharger le moteur</button>`;
  if (e.claude === false) b.innerHTML += '<p class="err">L\'outil Claude n\'est pas installé : montage et résumé indisponibles.</p>';
  if (busy) setTimeout(engine, 1500);
}
async function montage(n) { const r = await EDIT.montage(G.id, n); if (res(r, 'Montage lancé.')) follow(() => EDIT.job(r.job), '#ejob', 'Montage'); }
async function resume() { const r = await EDIT.resume(G.id); if (res(r, 'Résumé lancé.')) follow(() => EDIT.job(r.job), '#ejob', 'Résumé'); }

// ---- Réglages ----
const SETS = {
  'Enregistrement': [['videosDir', 'Dossier des vidéos', 'dir'], ['cleanupDays', 'Effacer les vidéos après (jours ; 0 = jamais, étoilées gardées)'],
    ['minFreeGb', 'Espace libre minimum (Go)'], ['stopDelay', 'Arrêt du rec après la fin (s)'], ['seekBack', 'Recul de la touche R (s)'],
    ['ignoredModes', 'Modes ignorés (séparés par des virgules)', 'list'], ['autostart', 'Démarrer avec Windows', 'b']],
  'OBS': [['obsAuto', 'Régler OBS automatiquement', 'b'], ['obsLaunch', 'Lancer OBS avec le client', 'b'], ['obsPort', 'Port OBS-WebSocket'],
    ['fps', 'Images par seconde', [30, 60, 120]], ['quality', 'Qualité', [['Small', 'Légère'], ['HQ', 'Haute']]],
    ['audioMode', 'Son enregistré', [['jeu', 'Jeu seul'], ['pc', 'Tout le PC']]], ['mic', 'Micro', 'b']],
  'Fonctions': [['featClips', 'Clips et moments forts', 'b'], ['ffmpegOk', 'Accord pour télécharger FFmpeg', 'b'], ['highlightsAuto', 'Moments forts après chaque game', 'b'],
    ['highlightsCount', 'Clips de moments forts par game'], ['highlightsFormat', 'Format des moments forts', [['916', '9/16'], ['169', '16/9']]],
    ['featEdit', 'Montage et résumé de match', 'b'], ['highlightsMontage', 'Montage auto des moments forts', 'b']],
  'Apparence': [['theme', 'Thème', [['riftplay', 'Riftplay'], ['skin', 'Skin de champion'], ['image', 'Image perso'], ['champion', 'Champion de la dernière game']]],
    ['themeBlur', 'Flou (px)'], ['themeDim', 'Assombrissement (%)'], ['themeAccent', 'Teinte d\'accent tirée de l\'image', 'b']]
};
const EXTRA = {
  'OBS': () => `<div class="row">Mot de passe OBS-WebSocket ${R.obsPasswordSet ? '(enregistré)' : '(aucun)'} <input type="password" id="opw"><button onclick="obsPw()">Enregistrer</button></div>
    <div class="row"><button onclick="obsCfg()">Configurer OBS</button><button onclick="obsTest()">Tester la connexion</button><span id="obsr"></span></div>`,
  'Apparence': () => (R.theme === 'skin' ? '<div class="row"><select id="champ" onchange="skins(this.value)"></select><select id="skin" onchange="setk(\'themeSkin\', this.value)"></select></div>' : '')
    + '<div class="row">Image perso : <input type="file" accept="image/jpeg,image/png,image/webp,image/gif" onchange="upload(this.files[0])"></div><small id="thx" class="err"></small> <small id="ddv" class="dim"></small>'
};
function field(k, label, t) {
  const v = R[k];
  let i;
  if (t === 'b') i = `<input type="checkbox" ${v ? 'checked' : ''} onchange="setk('${k}', this.checked)">`;
  else if (Array.isArray(t)) i = `<select onchange="setk('${k}', ${typeof t[0] === 'number' ? '+this.value' : 'this.value'})">`
    + t.map(o => { const [a, b] = Array.isArray(o) ? o : [o, o]; return `<option value="${a}"${a == v ? ' selected' : ''}>${h(b)}</option>`; }).join('') + '</select>';
  else if (t === 'list') i = `<input value="${h((v || []).join(', '))}" size="40" onchange="setk('${k}', this.value.split(',').map(x => x.trim()).filter(x => x))">`;
  else if (t === 'dir') i = `<input value="${h(v)}" size="40" onchange="setk('${k}', this.value)"><button onclick="pick()">Choisir…</button><button onclick="setk('videosDir', R.defaultVideosDir)">Par défaut</button>`;
  else i = `<input type="number" value="${h(v)}" style="width:80px" onchange="setk('${k}', +this.value)">`;
  return `<div class="row"><span style="width:340px">${h(label)}</span>${i}<small class="err" id="e-${k}"></small></div>`;
}
function drawSet() {
  view = 'set';
  const u = S.update || {};
  $('#view').innerHTML = '<h2>Réglages</h2>' + Object.keys(SETS).map(t => `<div class="box"><h3>${t}</h3>${SETS[t].map(s => field(...s)).join('')}${EXTRA[t] ? EXTRA[t]() : ''}</div>`).join('')
    + `<div class="box"><h3>Mises à jour</h3><p>Version ${h(u.current || S.version)}${u.available ? ` — <b>version ${h(u.available)} disponible</b> ${h(u.notes)}` : ''}
      ${u.state && u.state !== 'idle' ? ' · ' + h(u.state) : ''} <span class="err">${h(u.error)}</span></p>
      <button onclick="updCheck()">Vérifier</button> ${u.available ? '<button onclick="updApply()">Installer et redémarrer</button>' : ''}</div>
    <div class="box"><h3>Riftplay</h3><small>Vidéos : ${h(S.videosDir)}</small>
      <div class="row"><button onclick="uninstall()">Désinstaller</button><button onclick="quit()">Quitter Riftplay</button></div></div>`;
  if (R.theme === 'skin') champs();
  get('/api/ddragon').then(d => { const e = $('#ddv'); if (e) e.textContent = d.version ? 'Data Dragon ' + d.version : 'Data Dragon injoignable.'; });
}
async function setk(k, v) {
  const r = await post('/api/reglages', { [k]: v }), e = $('#e-' + k);
  if (r.error) { if (e) e.textContent = r.error; else say(r.error, true); return; }
  R = r; applyTheme(); say('Réglage enregistré.');
  if (view === 'set') drawSet();
}
async function pick() { const r = await post('/api/dossier/choisir'); if (r.path) setk('videosDir', r.path); else say(r.error || 'Aucun dossier choisi.', !!r.error); }
function obsShow(r, ok) {
  const t = r.ok ? ok || 'OBS connecté' + (r.obsVersion ? ' (OBS ' + r.obsVersion + ')' : '') + '.' : 'OBS : ' + (r.error || r.state || 'échec') + '.';
  say(t, !r.ok);
  const e = $('#obsr'); if (e) { e.textContent = t; e.className = r.ok ? 'ok' : 'err'; }
}
async function obsCfg() { const r = await post('/api/obs/configurer'); obsShow(r, r.message); }
async function obsTest() { obsShow(await post('/api/obs/tester')); }
async function obsPw() { const r = await post('/api/obs/motdepasse', { password: $('#opw').value }); R = await get('/api/reglages'); if (view === 'set') drawSet(); obsShow(r); }
async function champs() {
  const c = await get('/api/ddragon/champions'), s = $('#champ');
  if (!s) return;
  if (!Array.isArray(c)) { $('#thx').textContent = c.error; return; }
  const cur = (R.themeSkin || '').split('_')[0];
  s.innerHTML = '<option value="">Champion…</option>' + c.map(x => `<option value="${h(x.id)}"${x.id === cur ? ' selected' : ''}>${h(x.name)}</option>`).join('');
  if (cur) skins(cur);
}
async function skins(id) {
  const l = await get('/api/ddragon/skins/' + id), s = $('#skin');
  if (!Array.isArray(l)) { $('#thx').textContent = l.error; return; }
  s.innerHTML = '<option value="">Skin…</option>' + l.map(x => `<option value="${id}_${x.num}"${id + '_' + x.num === R.themeSkin ? ' selected' : ''}>${h(x.name)}</option>`).join('');
}
async function upload(f) { if (!f) return; const r = await post('/api/theme/image', f, 1); if (res(r, 'Image enregistrée.')) { R = r; applyTheme(); drawSet(); } }
async function updCheck() {
  const u = await post('/api/maj/verifier');
  S.update = u;
  say(u.error || (u.available ? 'Version ' + u.available + ' disponible.' : 'Riftplay est à jour.'), !!u.error);
  if (view === 'set') drawSet();
}
async function updApply() { res(await post('/api/maj'), 'Mise à jour installée : Riftplay redémarre.'); }
async function uninstall() {
  if (!confirm('Désinstaller Riftplay ? Tes vidéos restent.')) return;
  const r = await post('/api/desinstaller');
  say(r.ok ? 'Désinstallation lancée.' : 'Désinstallation impossible : Riftplay n\'est pas installé à son emplacement habituel.', !r.ok);
}
async function quit() {
  if (!confirm('Quitter Riftplay ? Les games ne seront plus enregistrées.')) return;
  await post('/api/quitter');
  stopped = true;
  document.body.innerHTML = '<p style="padding:30px">Riftplay est arrêté. Tu peux fermer cette fenêtre.</p>';
}

// ---- Thème : image de fond, flou, assombrissement, teinte d'accent ----
function applyTheme() {
  let url = '';
  if (R.theme === 'skin' && R.themeSkin) url = SPLASH + R.themeSkin + '.jpg';
  else if (R.theme === 'image' && R.themeImage) url = '/theme/perso?v=' + R.themeImage;
  else if (R.theme === 'champion') {
    const g = (S.game && S.game.championKey) ? S.game : games.find(x => x.championKey);
    if (g) url = SPLASH + g.championKey + '_' + (g.skin || 0) + '.jpg';
  }
  const bg = $('#bg'), root = document.documentElement.style;
  if (bg.dataset.url !== url) { bg.dataset.url = url; bg.style.backgroundImage = url ? 'url("' + url + '")' : ''; }
  bg.style.filter = 'blur(' + (R.themeBlur || 0) + 'px)';
  $('#dim').style.opacity = url ? (R.themeDim || 0) / 100 : 0;
  if (!R.themeAccent || !url) { root.removeProperty('--ac'); return; }
  const im = new Image();
  im.crossOrigin = 'anonymous';
  im.onload = () => {  // teinte : le pixel le plus saturé de l'image réduite à 8×8
    try {
      const c = document.createElement('canvas'), x = c.getContext('2d');
      c.width = c.height = 8; x.drawImage(im, 0, 0, 8, 8);
      const d = x.getImageData(0, 0, 8, 8).data;
      let best = -1, hue = 40;
      for (let i = 0; i < d.length; i += 4) {
        const r = d[i] / 255, g = d[i + 1] / 255, b = d[i + 2] / 255, M = Math.max(r, g, b), m = Math.min(r, g, b), s = M - m;
        if (s <= best || s === 0) continue;
        best = s;
        hue = 60 * (M === r ? ((g - b) / s + 6) % 6 : M === g ? (b - r) / s + 2 : (r - g) / s + 4);
      }
      root.setProperty('--ac', 'hsl(' + Math.round(hue) + ', 70%, 62%)');
    } catch (e) { }
  };
  im.src = url;
}

// ---- Touches, navigation, démarrage ----
document.addEventListener('keydown', e => {
  const v = $('#vid');
  if (!v || e.ctrlKey || e.altKey || /INPUT|TEXTAREA|SELECT/.test(e.target.tagName) || e.key.toLowerCase() !== 'r') return;
  v.currentTime = Math.max(0, v.currentTime - (R.seekBack || 10));
});
function show(v) {
  if (v === 'set') drawSet();
  else if (G) openGame(G.id);
  else { view = 'hist'; $('#view').innerHTML = '<p class="dim">Choisis une partie dans la liste.</p>'; }
}
$('#b-hist').onclick = () => show('hist');
$('#b-set').onclick = () => { show('set'); $('#view').scrollTop = 0; };
$('#b-quit').onclick = quit;
(async () => {
  R = await get('/api/reglages');
  await poll();
  await loadList();
  applyTheme();
  if (games.length && !G) openGame(games[0].id);
  setInterval(poll, 2000);
  setInterval(loadList, 15000);
})();
