// ランチャー画面。overview の状態を描き、操作ごとに bridge.call でメソッドを呼ぶ。
(function () {
  var call = window.bridge.call, $ = function (id) { return document.getElementById(id); };
  var S = null, sessionError = null, prog = null, social = null, seen = {}, inflight = 0, restarting = false;
  var ERR = {
    invalid_request: '不正な要求です', busy: '別の処理を実行中です', game_running: 'ゲームの実行中はできません',
    invalid_name: '名前は1〜24文字で入力してください', not_registered: 'このPCは未登録です', needs_name: '名前の設定が必要です',
    already_registered: '既に登録済みです', invalid_server: 'サーバーのアドレスが正しくありません',
    folder_not_writable: 'フォルダーに書き込めません', installed_elsewhere: 'インストール済みのためインストール先を変更できません',
    not_installed: 'インストールされていません', update_check_failed: '更新を確認できませんでした',
    update_required: 'アップデートが必要です', launcher_update_required: 'ランチャーの更新が必要です',
    repair_needed: '修復が必要です', private_not_running: 'ゲームのロビーが起動していません', cancelled: '中止しました',
    network_error: 'サーバーに接続できません', server_error: 'サーバーエラー', unknown_error: '予期しないエラー',
    invalid_manifest: '配布データが正しくありません', unauthorized: '認証に失敗しました',
    release_not_found: '配布版が見つかりません', download_failed: 'ダウンロードに失敗しました',
    corrupt_download: 'ダウンロードしたデータが壊れています', disk_full: '空き容量が足りません',
    file_in_use: 'ファイルが使用中です', write_failed: '書き込みに失敗しました',
    invalid_launcher_update: 'ランチャーの更新情報が正しくありません',
    launcher_update_unavailable: 'ランチャーの更新を確認できません',
    secure_storage_unavailable: '資格情報を保存できません', invalid_native_name: 'ゲーム用の名前が正しくありません',
    japanese_data_missing: '日本語データがありません', game_start_failed: 'ゲームを起動できませんでした',
    game_connect_timeout: 'ゲームとの接続がタイムアウトしました', private_unavailable: 'カスタムマッチは利用できません',
    private_not_in_lobby: 'ロビーにいないためできません', private_full: 'ルームが満員です',
    too_many_friends: 'フレンドの上限に達しています', self: '自分自身には申請できません',
    not_found: '見つかりません', invalid_invite: '招待コードが正しくありません', forbidden: '権限がありません', no_webview: 'ランチャーと通信できません'
  };
  var INV = { open: '未使用', used: '使用済み', revoked: '無効', expired: '期限切れ' };
  var BUSY = { install: 'インストール中', repair: '修復中', uninstall: 'アンインストール中', launcherUpdate: 'ランチャー更新中' };

  function esc(s) { return String(s == null ? '' : s).replace(/[&<>"']/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
  function size(n) { return n == null || n < 0 ? '不明' : n >= 1073741824 ? (n / 1073741824).toFixed(2) + ' GB' : (n / 1048576).toFixed(1) + ' MB'; }
  function show(id, on) { $(id).hidden = !on; }
  function errText(code, detail) {
    var t = (ERR[code] || 'エラー') + ' [' + code + ']';
    if (detail && typeof detail === 'object' && 'needed' in detail) t += ' 必要: ' + size(detail.needed) + ' / 空き: ' + size(detail.free);
    else if (detail != null && detail !== '') t += ' ' + (typeof detail === 'object' ? JSON.stringify(detail) : detail);
    return t;
  }
  function say(text, bad) { var m = $('msg'); m.textContent = text; m.className = bad ? 'err' : 'ok'; m.hidden = !text; }
  function fail(e) { say(errText(e.code || 'unknown_error', e.code ? e.detail : e.message), true); }

  // 実行中の呼び出し数を表示しつつ呼ぶ。失敗は画面に出し、呼び出し元には null を返す。
  function run(method) {
    inflight++; net();
    return call.apply(null, arguments).then(function (r) { return r; }, function (e) { fail(e); return null; })
      .then(function (r) { inflight--; net(); return r; });
  }
  function net() { $('net').textContent = inflight ? '通信中…' : ''; }

  // Overview 形の返信・changed イベントを取り込む。sessionError は overview / saveServers の返信だけが持つ。
  function apply(o, withSession) {
    if (!o || !o.settings) return;
    if (withSession) sessionError = o.sessionError || null;
    else if (o.account) sessionError = null;
    S = o;
    if (!o.busy) prog = null;
    render();
  }
  function refresh() {
    return run('overview').then(function (o) { apply(o, true); if (!S) show('retry', true); return o; });
  }

  function render() {
    if (!S) return;
    var st = S.status, acc = S.account, busy = S.busy, set = S.settings;
    $('version').textContent = 'v' + S.launcher.version;
    show('loading', false);
    show('lupdate', !!S.launcher.update && !restarting); $('lver').textContent = S.launcher.update || '';
    show('lerror', !!S.launcher.error);
    // アカウント
    show('acct', !!acc);
    if (acc) { $('aname').textContent = acc.name || '(名前なし)'; show('aadmin', acc.admin); }
    show('reg', !acc && sessionError === 'not_registered');
    show('setname', sessionError === 'needs_name' || !!acc && !acc.name);
    show('sesserr', !!sessionError && sessionError !== 'not_registered' && sessionError !== 'needs_name');
    if (sessionError) $('sesstext').textContent = errText(sessionError);
    // ゲームの状態
    var s = st.installed ? 'インストール済み: ' + (st.version || '?') : '未インストール';
    if (st.pending) s += ' / 未完了のインストール: ' + st.pending;
    if (st.latest) s += ' / 最新: ' + st.latest;
    if (st.hdInstalled) s += ' / HD';
    $('gstatus').textContent = s;
    show('lwarn', !!S.latestError);
    if (S.latestError) $('lwarn').textContent = '更新を確認できません（プレイできません）: ' + errText(S.latestError);
    show('progress', !!busy);
    show('cancel', busy && busy !== 'uninstall');
    if (busy) {
      var p = prog, t = BUSY[busy] || busy;
      $('pbar').value = p && p.total ? p.done / p.total : 0;
      if (p) {
        t += ' ' + size(p.done) + ' / ' + size(p.total) + (p.total ? ' (' + Math.floor(p.done * 100 / p.total) + '%)' : '');
        if (p.elapsed > 0) t += ' / ダウンロード ' + size(p.downloaded) + '（' + size(p.downloaded / p.elapsed) + '/秒）';
        if (p.file) t += ' ' + p.file;
      }
      $('ptext').textContent = t;
    }
    var main = busy || S.gameRunning ? '' : st.pending ? 'bresume' : !st.installed ? 'binstall' : st.updateAvailable ? 'bupdate' : 'bplay';
    ['bplay', 'binstall', 'bresume', 'bupdate'].forEach(function (id) { show(id, id === main); });
    if (main !== 'binstall') show('plan', false);
    show('running', S.gameRunning);
    show('tools', !busy && !S.gameRunning);
    // 設定
    $('lang').value = set.gameLanguage; $('preset').value = set.graphicsPreset;
    $('hd').checked = set.hdTextures; show('hdset', set.hdOffered || set.hdTextures);
    var f = $('servers');
    if (!f.contains(document.activeElement)) { f.server.value = set.server; f.downloads.value = set.downloads; }
    $('dir').textContent = 'インストール先: ' + set.installDir;
    // ソーシャル・管理
    show('social', !!acc); show('admin', !!(acc && acc.admin));
    renderSocial();
    poll();
  }

  function renderSocial() {
    if (!social) { $('slists').innerHTML = ''; return; }
    var h = '', f = social.friends || [], inv = social.invites || [], inc = social.incoming || [];
    if (inv.length) h += '<h3>パーティへの招待</h3>' + inv.map(function (i) {
      var from = i.from && typeof i.from === 'object' ? i.from.name : i.from;
      return '<div class="row">' + esc(from) + ' から <button data-act="partyJoin" data-v="' + esc(i.party) + '">参加</button>' +
        '<button data-act="partyDecline" data-v="' + esc(i.party) + '">断る</button></div>';
    }).join('');
    if (inc.length) h += '<h3>フレンド申請</h3>' + inc.map(function (i) {
      return '<div class="row">' + esc(i.name) + ' <button data-act="friendAccept" data-v="' + esc(i.id) + '">承認</button>' +
        '<button data-act="friendRemove" data-v="' + esc(i.id) + '">拒否</button></div>';
    }).join('');
    h += '<h3>フレンド (' + f.length + ')</h3>' + (f.length ? '' : '<p class="note">まだいません。</p>') + f.map(function (i) {
      return '<div class="row"><span class="' + (i.online ? 'on' : 'off') + '">●</span> ' + esc(i.name) + (i.party ? ' <span class="tag">パーティ</span>' : '') +
        (i.party ? ' <button data-act="partyKick" data-v="' + esc(i.id) + '">パーティから外す</button>'
          : ' <button data-act="partyInvite" data-v="' + esc(i.id) + '">パーティに招待</button>') +
        '<button data-act="friendRemove" data-v="' + esc(i.id) + '">削除</button></div>';
    }).join('');
    $('slists').innerHTML = h;
  }

  function loadSocial() {
    return call('social').then(function (r) {
      social = r;
      var fresh = false;
      (r.invites || []).concat(r.incoming || []).forEach(function (i) {
        var k = (i.party || '') + ':' + (i.id || '') + ':' + JSON.stringify(i.from || '');
        if (!seen[k]) { seen[k] = true; fresh = true; }
      });
      if (fresh) call('attention').catch(function () {});
      renderSocial();
      return r;
    });
  }

  function quietSocial() { loadSocial().catch(function () {}); }

  // 招待コード一覧は形がサーバー次第なので、配列の各項目を表示し id / code があればボタンを付ける。
  function renderInvites(r) {
    var list = [];
    Object.keys(r || {}).forEach(function (k) { if (Array.isArray(r[k])) list = list.concat(r[k]); });
    $('ilist').innerHTML = list.map(function (i) {
      if (typeof i !== 'object') return '<div class="row"><code>' + esc(i) + '</code> <button data-act="copy" data-v="' + esc(i) + '">コピー</button></div>';
      var t = i.code ? '<code>' + esc(i.code) + '</code> ' + esc([INV[i.status] || i.status, i.label, i.usedBy, i.expires && '期限 ' + new Date(i.expires * 1000).toLocaleDateString('ja-JP')]
        .filter(function (x) { return x; }).join(' / '))
        : Object.keys(i).map(function (k) { return esc(k) + ': ' + esc(typeof i[k] === 'object' ? JSON.stringify(i[k]) : i[k]); }).join(' / ');
      return '<div class="row">' + t + (i.code ? ' <button data-act="copy" data-v="' + esc(i.code) + '">コピー</button>' : '') +
        (i.id && (!i.status || i.status === 'open') ? ' <button data-act="revokeInvite" data-v="' + esc(i.id) + '">無効化</button>' : '') + '</div>';
    }).join('') || '<p class="note">なし</p>';
  }

  function renderPrivate(p) {
    var h = '';
    if (!p || !p.available) h = '<p class="note">カスタムマッチは利用できません。</p>';
    else {
      h = '<p>' + (p.inLobby ? 'ロビー' : '試合中') + ' / 場所: ' + esc(p.place) + ' / モード: ' + esc((p.modes || []).join(', ')) + '</p>';
      var r = p.room;
      if (r) {
        h += '<p>ルーム <code>' + esc(r.code) + '</code> <button data-act="copy" data-v="' + esc(r.code) + '">コピー</button> ' +
          esc(r.mode) + (r.running ? ' (試合中)' : '') + '</p>' + (r.members || []).map(function (m) {
            return '<div class="row">' + esc(m.name) + (m.host ? ' <span class="tag">ホスト</span>' : '') + (m.ready ? ' 準備OK' : '') +
              (m.team != null ? ' チーム ' + esc(m.team) : '') + (m.me ? ' (自分)' : '') + '</div>';
          }).join('');
      }
    }
    $('private').innerHTML = h;
    show('privctl', p && p.available); if (!(p && p.available)) show('pout', false);
  }

  // ゲーム実行中は privateState を、登録済みなら social を定期的に取りに行く。
  var timers = {};
  function every(name, on, ms, f) {
    if (on && !timers[name]) { f(); timers[name] = setInterval(f, ms); }
    if (!on && timers[name]) { clearInterval(timers[name]); timers[name] = null; }
  }
  function poll() {
    every('private', S.gameRunning, 2000, function () { call('privateState').then(renderPrivate, function () {}); });
    every('social', !!S.account, 15000, quietSocial);
  }

  var KINDS = ['private_create', 'private_join', 'private_leave', 'private_mode', 'private_team', 'private_ready', 'private_start',
    'private_cancel', 'private_rule', 'private_kick', 'private_move', 'private_squad_size', 'private_team_name'];
  $('pkind').innerHTML = KINDS.map(function (k) { return '<option>' + k + '</option>'; }).join('');

  function plan() {
    return run('installPlan').then(function (p) {
      if (!p) return;
      $('plantext').textContent = 'インストール先: ' + p.dir + ' / 必要な容量: ' + size(p.needed) +
        (p.hdOffered ? '（HD なし ' + size(p.neededLight) + '、HD あり ' + size(p.neededFull) + '）' : '') + ' / 空き: ' + size(p.free);
      show('planhd', p.hdOffered); $('planhd').querySelector('input').checked = p.hdTextures;
      show('plan', true);
    });
  }

  // 操作ボタン: data-act がメソッド名、data-v が引数。
  var ACT = {
    overview: refresh,
    plan: plan,
    planclose: function () { show('plan', false); },
    install: function () { say(''); show('plan', false); return run('install').then(function (o) { if (o) { apply(o); say('完了しました'); } }); },
    repair: function () { say(''); return run('repair').then(function (o) { if (o) { apply(o); say('修復しました（置き換え ' + o.repaired + ' 件）'); } }); },
    cancel: function () { return run('cancel'); },
    uninstall: function () {
      var rm = $('rmdata').checked;
      return run('uninstall', { removeUserData: rm }).then(function (o) {
        if (!o) return;
        apply(o);
        say(o.cancelled ? 'アンインストールを取りやめました' : 'アンインストールしました');
        if (!o.cancelled && rm) refresh();
      });
    },
    play: function () { say(''); return run('play').then(function (o) { if (o) { apply(o); say('ゲームを起動しました'); } }); },
    chooseDir: function () { return run('chooseDir').then(apply); },
    openFolder: function () { return run('openFolder'); },
    hd: function (el) {
      return run('saveHdTextures', el.checked).then(function (o) { saved(o); if (o && !$('plan').hidden) plan(); });
    },
    updateLauncher: function () {
      return run('updateLauncher').then(function (r) {
        if (r && r.restarting) { restarting = true; say('更新のためランチャーを再起動しています…'); document.body.className = 'restarting'; render(); }
        else if (r) { apply(r); say('ランチャーは最新です'); }
      });
    },
    social: function () { return loadSocial().catch(fail); },
    partyLeave: function () { return run('partyLeave').then(function (r) { if (r) { say('パーティを抜けました'); quietSocial(); } }); },
    invites: function () { return run('invites').then(function (r) { if (r) renderInvites(r); }); },
    revokeInvite: function (el) { return run('revokeInvite', el.dataset.v).then(function (r) { if (r) { say('無効化しました'); ACT.invites(); } }); },
    copy: function (el) { return run('copy', el.dataset.v).then(function (r) { if (r) say('コピーしました'); }); },
    privateAction: function () {
      var v = $('pvalue').value.trim(), value = null;
      if (v) { try { value = JSON.parse(v); } catch (x) { value = v; } }
      return run('privateAction', { kind: $('pkind').value, value: value }).then(function (r) { if (r) renderPrivate(r); });
    },
    privateCatalog: function () {
      return run('privateCatalog').then(function (r) { if (r) { $('pout').textContent = JSON.stringify(r, null, 1).slice(0, 5000); show('pout', true); } });
    }
  };
  ['friendAccept', 'friendRemove', 'partyInvite', 'partyKick', 'partyJoin', 'partyDecline'].forEach(function (m) {
    ACT[m] = function (el) { return run(m, el.dataset.v).then(function (r) { if (r) { say('送信しました'); quietSocial(); } }); };
  });

  document.addEventListener('click', function (e) {
    var el = e.target.closest('[data-act]');
    if (!el || restarting) return;
    if (el.tagName === 'BUTTON') e.preventDefault();
    ACT[el.dataset.act](el);
  });
  function form(id, f) {
    $(id).addEventListener('submit', function (e) { e.preventDefault(); if (!restarting) f(e.target); });
  }
  form('reg', function (f) { run('register', { code: f.code.value, name: f.name.value }).then(function (o) { if (o) { apply(o); say('登録しました'); refresh(); } }); });
  form('setname', function (f) { run('setName', f.name.value).then(function (o) { if (o) { apply(o); say('名前を設定しました'); } }); });
  form('servers', function (f) {
    run('saveServers', { server: f.server.value, downloads: f.downloads.value }).then(function (o) { if (o) { apply(o, true); say('保存しました'); } });
  });
  form('freq', function (f) { run('friendRequest', f.name.value).then(function (r) { if (r) { say('申請しました'); f.name.value = ''; quietSocial(); } }); });
  form('issue', function (f) {
    run('issueInvites', { count: parseInt(f.count.value, 10), days: parseInt(f.days.value, 10), label: f.label.value })
      .then(function (r) { if (r) renderInvites(r); });
  });
  function saved(o) { if (o) { apply(o); say('保存しました'); } else render(); }
  $('lang').addEventListener('change', function (e) { run('saveGameLanguage', e.target.value).then(saved); });
  $('preset').addEventListener('change', function (e) { run('saveGraphicsPreset', e.target.value).then(saved); });

  window.bridge.on(function (name, data) {
    if (name === 'changed') apply(data);
    else if (name === 'progress' && S) {
      // install/repair は開始時に changed を送らないので、進捗の kind を作業中として扱う。
      prog = data;
      if (!S.busy && data.phase !== 'done') S.busy = data.kind;
      if (S.busy) render();
    }
  });
  refresh();
})();
