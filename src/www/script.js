// Страница «Управление» (tcp-control.html): TCP-сервер, настройки, табло, прошивка контроллера
var base = window.BASE_PATH || '';
var bootloaderHex = null;
var bootloaderReady = false;

function $(id) { return document.getElementById(id); }

function postJson(path, body) {
    return fetch(base + path, {
        method: 'POST',
        headers: { 'Content-Type': 'application/json' },
        body: JSON.stringify(body || {})
    }).then(function (r) { return r.json(); });
}

function showMessage(id, ok, text) {
    var el = $(id);
    el.className = 'code-message ' + (ok ? 'ok' : 'err');
    el.textContent = text;
}

function log(text) {
    var el = $('logOutput');
    el.textContent = '[' + new Date().toLocaleTimeString('ru-RU') + '] ' + text + '\n' + el.textContent;
}

function loadTcpStatus() {
    return fetch(base + '/api/tcp/status', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (s) {
        var id = s.primaryConnectedControllerId;
        $('tcpStatus').innerHTML = '<h3>' + (s.isRunning ? '✅ TCP сервер работает' : '⏹️ TCP сервер остановлен') + '</h3>' +
            'Порт: ' + s.port + ' · Клиентов: ' + s.clientsCount +
            (id != null ? ' · Контроллер: ' + id + ' (0x' + id.toString(16).toUpperCase() + ')' : '') +
            ' · Запущен: ' + s.startTime;
        if (!$('portInput').value) $('portInput').value = s.port;
        $('tabloControllerId').value = id != null ? String(id) : '';
        $('tabloControllerDisplay').textContent = id != null ? String(id) : '—';
        $('bootloaderControllerDisplay').textContent = id != null ? String(id) : '—';
    }).catch(function () { $('tcpStatus').innerHTML = '<h3>Сервер недоступен</h3>'; });
}

function loadSettings() {
    fetch(base + '/api/settings', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (s) {
        $('washNameInput').value = s.washName;
        $('relaysOnMonitorCheckbox').checked = s.relaysOnMonitor;
        $('inputsOnMonitorCheckbox').checked = s.inputsOnMonitor;
        $('counterResetTimezone').value = String(s.counterResetTimezoneOffset);
        $('counterResetHour').value = s.counterResetHour;
        $('counterResetMinute').value = s.counterResetMinute;
        $('minRedMinutes').value = Math.floor(s.minRedSecondsToCountWash / 60);
        $('minRedSeconds').value = s.minRedSecondsToCountWash % 60;
    });
}

function startTcpServer() {
    var port = parseInt($('portInput').value, 10);
    postJson('/api/tcp/start', { port: port }).then(function (d) {
        log(d.Message);
        loadTcpStatus();
    });
}

function stopTcpServer() {
    postJson('/api/tcp/stop').then(function (d) {
        log(d.message);
        loadTcpStatus();
    });
}

function restartWebServer() {
    postJson('/api/tcp/restart-web').then(function (d) {
        log(d.message);
        setTimeout(loadTcpStatus, 1500);
    });
}

function saveWashName() {
    postJson('/api/settings/wash-name', { washName: $('washNameInput').value }).then(function (d) {
        $('washNameInput').value = d.washName;
        log(d.message);
    });
}

function saveMonitorCode() {
    var newCode = $('monitorCodeNew').value.trim();
    if (newCode.length !== 4) {
        showMessage('monitorCodeMessage', false, 'Новый пароль — ровно 4 символа');
        return;
    }
    postJson('/api/settings/monitor-code', { currentCode: $('monitorCodeCurrent').value, newCode: newCode }).then(function (d) {
        showMessage('monitorCodeMessage', d.success, d.message);
        if (d.success) { $('monitorCodeCurrent').value = ''; $('monitorCodeNew').value = ''; }
    });
}

function saveExtraSettings() {
    var minRed = (parseInt($('minRedMinutes').value, 10) || 0) * 60 + (parseInt($('minRedSeconds').value, 10) || 0);
    postJson('/api/settings/extra', {
        relaysOnMonitor: $('relaysOnMonitorCheckbox').checked,
        inputsOnMonitor: $('inputsOnMonitorCheckbox').checked,
        counterResetHour: parseInt($('counterResetHour').value, 10) || 0,
        counterResetMinute: parseInt($('counterResetMinute').value, 10) || 0,
        counterResetTimezoneOffset: parseInt($('counterResetTimezone').value, 10) || 0,
        minRedSecondsToCountWash: minRed
    }).then(function (d) {
        showMessage('extraSettingsMessage', d.success, d.message);
        loadSettings();
    });
}

function tabloControllerId() {
    return $('tabloControllerId').value || '160';
}

function tabloScanAddresses() {
    postJson('/api/tablo/scan', { controllerId: tabloControllerId() }).then(function (d) {
        showMessage('tabloSettingsMessage', d.success, d.message);
    });
}

function tabloRebuildAddressTable() {
    var count = Math.max(1, Math.min(16, parseInt($('tabloRowCount').value, 10) || 1));
    var body = $('tabloAddressTableBody');
    body.innerHTML = '';
    for (var i = 1; i <= count; i++) {
        var tr = document.createElement('tr');
        tr.innerHTML = '<td>' + i + '</td>' +
            '<td><input type="text" id="tabloRowAddr' + i + '" value="' + (0xA0 + i).toString(16).toUpperCase() + '" maxlength="4"></td>' +
            '<td><input type="number" id="tabloPost1_' + i + '" min="0" max="255" value="' + (i * 2 - 1) + '"></td>' +
            '<td><input type="number" id="tabloPost2_' + i + '" min="0" max="255" value="' + (i * 2) + '"></td>' +
            '<td><button type="button" onclick="tabloSetRow(' + i + ')">Записать (CB)</button>' +
            '<button type="button" class="btn-stop" onclick="tabloResetRow(' + i + ')">Сброс (CE)</button></td>';
        body.appendChild(tr);
    }
}

function tabloSetRow(i) {
    postJson('/api/tablo/set-addresses', {
        controllerId: tabloControllerId(),
        addresses: [{ row: i, rowAddress: $('tabloRowAddr' + i).value, adress1: parseInt($('tabloPost1_' + i).value, 10) || 0, adress2: parseInt($('tabloPost2_' + i).value, 10) || 0 }]
    }).then(function (d) { showMessage('tabloSettingsMessage', d.success, d.message); });
}

function tabloResetRow(i) {
    postJson('/api/tablo/reset', { controllerId: tabloControllerId(), rowAddress: $('tabloRowAddr' + i).value })
        .then(function (d) { showMessage('tabloSettingsMessage', d.success, d.message); });
}

function bootloaderRequest(extra) {
    var req = { controllerId: $('tabloControllerId').value || null, uartAddress: $('bootloaderUartAddress').value.trim() || null };
    for (var k in extra) req[k] = extra[k];
    return req;
}

function bootloaderConnect() {
    postJson('/api/bootloader/connect', bootloaderRequest({})).then(function (d) {
        showMessage('bootloaderMessage', d.success, d.message);
    });
}

function bootloaderPickFile() {
    $('bootloaderHexFile').click();
}

function bootloaderProgram() {
    if (!bootloaderHex) {
        showMessage('bootloaderMessage', false, 'Выберите файл .hex');
        return;
    }
    postJson('/api/bootloader/program', bootloaderRequest({
        hexContent: bootloaderHex,
        erase: $('bootloaderErase').checked,
        verify: $('bootloaderVerify').checked,
        goApp: $('bootloaderGoApp').checked
    })).then(function (d) { showMessage('bootloaderMessage', d.success, d.message); });
}

function bootloaderCancel() {
    postJson('/api/bootloader/cancel', bootloaderRequest({})).then(function (d) {
        showMessage('bootloaderMessage', d.success, d.message);
    });
}

function updateProgramButton() {
    $('bootloaderProgramBtn').disabled = !(bootloaderReady && bootloaderHex);
}

function loadBootloaderStatus() {
    fetch(base + '/api/bootloader/status', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (s) {
        bootloaderReady = s.bootReady;
        $('bootloaderBootStatus').textContent = s.running ? ('⏳ ' + s.message)
            : s.error ? ('❌ ' + s.message + ': ' + s.error)
            : s.bootReady ? '✅ Бутлоадер на связи' : (s.message || 'Ожидание…');
        $('bootloaderProgress').value = s.total > 0 ? Math.round(100 * s.progress / s.total) : 0;
        $('bootloaderProgressText').textContent = s.total > 0 ? (s.phase + ': ' + s.progress + '/' + s.total) : s.phase;
        $('bootloaderLog').textContent = s.log.join('\n');
        updateProgramButton();
    });
}

$('bootloaderHexFile').addEventListener('change', function () {
    var file = this.files[0];
    if (!file) return;
    var reader = new FileReader();
    reader.onload = function () {
        bootloaderHex = reader.result;
        $('bootloaderHexFileName').textContent = file.name + ' (' + file.size + ' Б)';
        updateProgramButton();
    };
    reader.readAsText(file);
});

loadTcpStatus();
loadSettings();
tabloRebuildAddressTable();
loadBootloaderStatus();
setInterval(loadTcpStatus, 5000);
setInterval(loadBootloaderStatus, 1000);
