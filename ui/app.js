// The board in its plainest form: one section per job, a button per command the window
// understands (MainForm.OnMessage) with the fields it reads, and under each section the
// replies that belong to it, shown as they come.
(function () {
  var W = window.chrome && window.chrome.webview;

  // A field is "kind:name=default". Kinds: t text, n number, b true/false, o "1"/"0",
  // s choice (options split by /), c list split by "," (sent as an array), p list split by "|"
  // (sent as an array), j JSON. Lists the window reads as one string (keys, places, drives)
  // are plain text fields holding the joined list. A command starting with "!" asks first.
  var SECTIONS = [
    { id: 'general', t: 'Start and window', c: [
      ['ready', 't:drive'],
      ['win', 's:a=drag/min/max/close/left/right/top/bottom/topleft/topright/bottomleft/bottomright']],
      r: 'hello window active sizing notice busy focus' },
    { id: 'drive', t: 'Drive overview', c: [
      ['scan', 't:drive=C:\\'], ['fastScan', 't:drive=C:\\'], ['monthDetail', 'n:ago=0'], ['changes']],
      r: 'scanStart progress scan monthDetail changes' },
    { id: 'folder', t: 'Folders', c: [['folder', 't:path=C:\\']], r: 'folder' },
    { id: 'search', t: 'Search', c: [['search', 't:q', 't:id=1']], r: 'search' },
    { id: 'types', t: 'File types', c: [
      ['typeFiles', 's:cat=0 Videos/1 Pictures/2 Music/3 Documents/4 Apps and games/5 Archives/6 Windows/7 Other']],
      r: 'typeFiles' },
    { id: 'files', t: 'One file', c: [
      ['recycle', 't:path'], ['move', 't:path'], ['openPath', 't:path'], ['show', 't:path'], ['openBin'],
      ['copyText', 't:text'], ['url', 't:url=https://'], ['keep', 't:path'], ['unkeep', 't:path'], ['kept']],
      r: 'done kept' },
    { id: 'temp', t: 'Temporary files', c: [['temp'], ['tempClean', 'b:newer'], ['tempOpen']], r: 'temp tempDone' },
    { id: 'junk', t: 'Junk', c: [['junkInfo'], ['junkClean', 't:keys=thumbs,wintemp,dumps,wer,types', 'b:explorer']],
      r: 'junk junkStep junkDone' },
    { id: 'browsers', t: 'Browsers', c: [
      ['browserInfo'], ['browserClean', 't:keys=chrome,edge,firefox,opera', 's:mode=cache/full', 'b:autofill', 'b:pw'],
      ['browserClose', 't:key=chrome']],
      r: 'browsers browserStep browserDone browserClosed recounted need' },
    { id: 'deep', t: 'Deep clean', c: [['deepInfo'], ['deepBrowsers'], ['deepWu'], ['deepRestore']],
      r: 'deep deepInfo deepDone' },
    { id: 'startup', t: 'Start with Windows', c: [['startInfo'], ['startSet', 't:id', 'b:on']], r: 'startup startSet' },
    { id: 'privacy', t: 'Privacy', c: [
      ['privInfo'], ['privClear', 't:keys=recent,jump,opensave,run,typed,clipboard'],
      ['privStop', 's:key=recent/jump/opensave/run/typed/clipboard', 'b:on'], ['privShield', 'b:on'], ['privAuto', 'b:on']],
      r: 'privacy privDone' },
    { id: 'dupes', t: 'Duplicates, similar photos, empty folders, twins', c: [
      ['dupePlaces', 't:drives=C:'], ['dupeAdd'],
      ['dupeScan', 't:types=image,video,audio,doc,other', 't:places'], ['dupeStop'],
      ['dupeRecycle', 'j:items=[{"keep":"","del":[""]}]'],
      ['dupeSimScan', 't:places', 'o:close'], ['dupeSimRecycle', 'j:items=[{"keep":"","del":[""]}]'],
      ['dupeEmpScan', 't:places'], ['dupeEmpRecycle', 'p:paths'],
      ['twins'], ['twinsStop']],
      r: 'dupePlaces dupeAdded dupeProg dupes dupeBad dupeProgress dupeRecProg dupeRecycled dupeSimProg dupeSimRes ' +
         'dupesim dupeSimProgress dupeSimRecProg dupeSimRecycled dupeEmpty dupeEmptyProgress dupeEmpRecycled twins twinsProgress' },
    { id: 'apps', t: 'Apps and leftovers', c: [
      ['apps'], ['appUninstall', 't:id', 'b:restore', 'n:level=1'], ['appSkipRestore'], ['appStop'],
      ['appForce', 't:id', 't:name', 't:folder', 'n:level=1'], ['appPickFolder'], ['appOpen', 't:path'],
      ['locate', 't:path'], ['appPeek', 'n:id'], ['regPeek', 'n:id'], ['appDelete', 'c:ids'], ['appDelayDelete'],
      ['appScanNow', 'n:level=1'], ['leftList'], ['leftScan', 't:key', 'n:level=1'], ['leftForget', 't:key'],
      ['regScan'], ['regOpen', 't:path=HKCU\\Software']],
      r: 'apps appSize appStep appWait appLeft appFolder appPeek regPeek appScan leftList' },
    { id: 'store', t: 'Store apps', c: [['storeApps'], ['storeRemove', 't:full', 't:name'], ['storeUninstall']],
      r: 'storeApps storeDone' },
    { id: 'hunter', t: 'Point at a program', c: [['hunterStart'], ['hunterShortcut', 's:where=desktop/start'], ['hunterInfo']],
      r: 'hunter hunterSelect pick' },
    { id: 'deleted', t: 'Deleted', c: [['deletedList'], ['restore', 't:path', 't:when']], r: 'deletedList restored' },
    { id: 'licence', t: 'Licence', c: [['activate', 't:key'], ['keyRemove']], r: 'needKey activated trialKey keyRemoved' },
    { id: 'settings', t: 'Settings', c: [['theme', 's:theme=dark/light'], ['pref', 's:key=lite/slowAsk/fx', 'o:value'], ['!clear']],
      r: '' },
    { id: 'update', t: 'Update', c: [['update'], ['updateWin', 't:version']], r: 'updateCheck update' },
    { id: 'remove', t: 'Remove the program', c: [['removePlan'], ['!removeSelf'], ['quit']], r: 'removePlan' },
    { id: 'effect', t: 'Opening and closing effect', c: [
      ['hjReady', 'n:ok=0', 't:gpu', 't:px', 't:ms', 't:why'], ['hjOutGo'], ['hjOutNo', 't:why'], ['hjOutStop', 't:why'],
      ['hjOutEnd', 't:pictures', 't:worst', 't:late'], ['hjStep', 't:step'], ['hjDone', 't:pictures', 't:fps', 't:worst'],
      ['hjStop', 't:why', 't:pictures', 't:worst'], ['shape', 'j:rects=[]', 'j:panes=[]']],
      r: 'hj' },
    { id: 'other', t: 'Other replies', c: [], r: '' }
  ];
  // Reply types not listed above go by their first letters, else to "Other replies".
  var PREFIX = [['dupe', 'dupes'], ['twins', 'dupes'], ['app', 'apps'], ['left', 'apps'], ['store', 'store'],
    ['junk', 'junk'], ['browser', 'browsers'], ['priv', 'privacy'], ['deep', 'deep'], ['hunter', 'hunter'],
    ['temp', 'temp'], ['start', 'startup'], ['hj', 'effect']];
  var OWN = {}, LOGS = {}, START = {};

  function $(id) { return document.getElementById(id); }
  function el(tag, text) { var e = document.createElement(tag); if (text != null) e.textContent = text; return e; }

  function post(o) {
    $('sent').textContent = 'Sent: ' + JSON.stringify(o);
    if (W) W.postMessage(o);
  }

  function field(spec) {
    var k = spec.charAt(0), rest = spec.slice(2), eq = rest.indexOf('=');
    var name = eq < 0 ? rest : rest.slice(0, eq), def = eq < 0 ? '' : rest.slice(eq + 1), inp;
    if (k == 's') {
      inp = el('select');
      def.split('/').forEach(function (v) { var o = el('option', v); o.value = v.split(' ')[0]; inp.appendChild(o); });
    } else if (k == 'j') { inp = el('textarea'); inp.value = def; }
    else {
      inp = el('input');
      if (k == 'b' || k == 'o') inp.type = 'checkbox';
      else { inp.value = def; inp.size = k == 'n' ? 5 : 30; }
    }
    inp.name = name; inp.dataset.k = k;
    var lab = el('label', name + (k == 'c' ? ' (a,b)' : k == 'p' ? ' (a|b)' : '') + ' ');
    lab.appendChild(inp);
    return { name: name, lab: lab, get: function () {
      var v = inp.value;
      if (k == 'b') return inp.checked;
      if (k == 'o') return inp.checked ? '1' : '0';
      if (k == 'n') return v !== '' && isFinite(v) ? Number(v) : v;
      if (k == 'c') return v.split(',').map(function (x) { return x.trim(); }).filter(function (x) { return x; })
        .map(function (x) { return isFinite(x) ? Number(x) : x; });
      if (k == 'p') return v.split('|').filter(function (x) { return x; });
      if (k == 'j') return JSON.parse(v);
      return v;
    } };
  }

  function build() {
    SECTIONS.forEach(function (s) {
      s.r.split(' ').forEach(function (t) { if (t) OWN[t] = s.id; });
      var sec = el('section'); sec.id = 's-' + s.id;
      sec.appendChild(el('h2', s.t));
      var a = el('a', s.t); a.href = '#s-' + s.id; $('nav').appendChild(a);
      var tb = el('table');
      s.c.forEach(function (c) {
        var ask = c[0].charAt(0) == '!', cmd = ask ? c[0].slice(1) : c[0];
        var fs = c.slice(1).map(field), tr = el('tr'), b = el('button', cmd), td = el('td');
        b.dataset.cmd = cmd;
        b.onclick = function () {
          var o = { cmd: cmd };
          try { fs.forEach(function (f) { o[f.name] = f.get(); }); }
          catch (e) { $('sent').textContent = cmd + ': ' + e.message; return; }
          if (ask && !confirm('Really ' + cmd + '?')) return;
          post(o);
        };
        tr.appendChild(el('td')).appendChild(b);
        fs.forEach(function (f) { td.appendChild(f.lab); });
        tr.appendChild(td); tb.appendChild(tr);
      });
      sec.appendChild(tb);
      var log = el('div'); log.className = 'log'; LOGS[s.id] = log;
      sec.appendChild(log);
      $('main').appendChild(sec);
    });
  }

  function sectionOf(t) {
    if (OWN[t]) return OWN[t];
    for (var i = 0; i < PREFIX.length; i++) if (t.indexOf(PREFIX[i][0]) == 0) return PREFIX[i][1];
    return 'other';
  }

  // Newest first, the last 40 per section; the whole reply is laid out only when opened.
  function show(d) {
    var log = LOGS[sectionOf(String(d.type))], full = JSON.stringify(d);
    var det = el('details'), sum = el('summary'), pre = el('pre');
    var body = {}; for (var k in d) if (k != 'type') body[k] = d[k];
    sum.textContent = new Date().toLocaleTimeString() + '  ' + d.type + '  ' + JSON.stringify(body).slice(0, 300);
    det.appendChild(sum); det.appendChild(pre);
    det.ontoggle = function () { if (det.open && !pre.textContent) pre.textContent = JSON.stringify(d, null, 1); };
    det.title = full.length + ' characters';
    log.insertBefore(det, log.firstChild);
    while (log.childNodes.length > 40) log.removeChild(log.lastChild);
  }

  // Puts a value into the fields of a section that the selector names.
  function fill(sec, sel, v) {
    Array.prototype.forEach.call($('s-' + sec).querySelectorAll(sel), function (x) { x.value = v; });
  }

  function keyBox(text) {
    $('keymsg').textContent = text; $('keystat').textContent = ''; $('keybox').hidden = false;
  }

  function receive(d) {
    if (typeof d == 'string') try { d = JSON.parse(d); } catch (e) { d = { type: 'text', text: d }; }
    if (!d || typeof d != 'object') return;
    if (d.type == 'hj' && d.probe) post({ cmd: 'hjReady', ok: 0 });   // no opening effect on this page
    if (d.type == 'hello') {
      document.body.className = d.theme == 'light' ? 'light' : 'dark';
      $('title').textContent = (d.title || d.app) + ' ' + d.version;
      $('info').textContent = d.trial ? 'Licence: ' + JSON.stringify(d.trial) : '';
      // The start switches: the page opens on that section, program, level or browser.
      START = d;
      var go = $('s-' + (d.appsAuto ? 'apps' : d.browserAuto ? 'browsers' : d.open));
      if (go) go.scrollIntoView();
      if (d.appsLevel >= 0) fill('apps', '[name=level]', d.appsLevel);
      if (d.appsAuto) post({ cmd: 'apps' });
      if (d.browserAuto) post({ cmd: 'browserInfo' });
    }
    if (d.type == 'apps' && START.appsAuto) (d.items || []).forEach(function (a) {
      if (String(a.name).toLowerCase() == START.appsAuto.toLowerCase()) fill('apps', '[name=id][data-k=t]', a.id);
    });
    if (d.type == 'browsers' && START.browserAuto && (d.list || []).some(function (b) { return b.key == START.browserAuto; }))
      fill('browsers', '[name=key],[name=keys]', START.browserAuto);
    if (d.type == 'needKey') keyBox('"' + d.cmd + '" needs a key. ' + JSON.stringify(d.trial || {}));
    if (d.type == 'activated') {
      keyBox(d.args && d.args[0] ? 'Activated.' : 'Not activated.');
      $('keystat').textContent = d.args ? d.args[1] || '' : '';
    }
    if (d.type == 'window') $('maxb').textContent = d.max ? '][' : '[ ]';
    if (d.type == 'focus' && d.args) {
      var f = $('s-' + String(d.args[0]).split(':')[0]); if (f) f.scrollIntoView();
    }
    show(d);
  }

  build();
  $('bar').onmousedown = function (e) { if (e.button == 0 && e.target.tagName != 'BUTTON') post({ cmd: 'win', a: 'drag' }); };
  $('bar').ondblclick = function (e) { if (e.target.tagName != 'BUTTON') post({ cmd: 'win', a: 'max' }); };
  Array.prototype.forEach.call(document.querySelectorAll('#bar button, .edge'), function (x) {
    if (x.tagName == 'BUTTON') x.onclick = function () { post({ cmd: 'win', a: x.dataset.a }); };
    else x.onmousedown = function (e) { if (e.button == 0) post({ cmd: 'win', a: x.dataset.a }); };
  });
  $('keygo').onclick = function () { $('keystat').textContent = 'Asking...'; post({ cmd: 'activate', key: $('key').value.trim() }); };
  $('keyx').onclick = function () { $('keybox').hidden = true; };
  if (W) W.addEventListener('message', function (e) { receive(e.data); });
  post({ cmd: 'ready' });
})();
