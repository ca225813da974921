// ランチャー本体との通信。{id, method, args} を送り、返信は id で対応付ける（順不同で届く）。
(function () {
  var wv = window.chrome && window.chrome.webview, next = 1, waiting = {}, listeners = [];
  if (wv) wv.addEventListener('message', function (e) {
    var m = e.data;
    if (typeof m === 'string') { try { m = JSON.parse(m); } catch (x) { return; } }
    if (!m) return;
    if (m.event) { listeners.forEach(function (f) { f(m.event, m.data); }); return; }
    var w = waiting[m.id];
    if (!w) return;
    delete waiting[m.id];
    var r = m.result;
    if (r && typeof r === 'object' && typeof r.error === 'string') {
      var err = new Error(r.error); err.code = r.error; err.detail = r.detail; w.reject(err);
    } else w.resolve(r);
  });
  window.bridge = {
    call: function (method) {
      var args = Array.prototype.slice.call(arguments, 1), id = next++;
      return new Promise(function (resolve, reject) {
        if (!wv) { var err = new Error('no_webview'); err.code = 'no_webview'; return reject(err); }
        waiting[id] = { resolve: resolve, reject: reject };
        wv.postMessage({ id: id, method: method, args: args });
      });
    },
    on: function (f) { listeners.push(f); }
  };
})();
