/*
 * Renders two server-side HTML pages for ParkingWebServer: full monitoring and wash statistics.
 * GenerateDashboardHtml turns a ParkingStatus snapshot into markup. It embeds the spots and the C1
 * payload map as JSON in window.DASHBOARD and appends an inline script. That script posts commands
 * to the JSON API and polls /api/status and /api/traffic-lights every 3 seconds. The poll patches
 * the page through element ids that the C# emits (lamp-{cid}-{n}, set-{cid}-{i}, spot-*-{i}), so
 * both sides must build these ids the same way. Both pages start with PageHead, which sets the
 * path prefix for CSS, links and script fetches.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Navigator_Server_v._1._0
{
    // Частичный класс ParkingWebServer — страницы полного мониторинга и статистики
    public partial class ParkingWebServer
    {
        /// <summary>
        /// HTML-encodes any value's ToString(); null becomes an empty string. Every id, label and
        /// status put into markup or onclick attributes goes through this helper.
        /// </summary>
        private static string Html(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");

        /// <summary>
        /// The prefix is written as a JSON string literal into window.BASE_PATH, so script fetches
        /// and the stylesheet link use the same base path. The returned head leaves body and the
        /// container div open; each page closes them itself.
        /// </summary>
        private static string PageHead(string title, string prefix) =>
            "<!DOCTYPE html>\n<html lang=\"ru\">\n<head>\n<meta charset=\"UTF-8\">\n" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n" +
            $"<title>{Html(title)}</title>\n<link rel=\"stylesheet\" href=\"{prefix}/style.css\">\n" +
            $"<script>window.BASE_PATH = {JsonSerializer.Serialize(prefix)};</script>\n</head>\n<body>\n<div class=\"container\">\n";

        /// <summary> Страница полного мониторинга: сводка, контроллеры, карта датчиков, журнал событий. </summary>
        private string GenerateDashboardHtml(ParkingStatus status, string pathPrefix = "")
        {
            // A null prefix becomes "", so links resolve from the site root, for example
            // "/stats.html".
            string p = pathPrefix ?? "";
            string washName = TcpPortStorage.LoadWashName();
            var sb = new StringBuilder(PageHead("Полный мониторинг — " + washName, p));
            sb.Append($@"<header>
<h1><span class=""wash-drop"" title=""Управление (по паролю)"" onclick=""openControl()"" style=""cursor:pointer"">💧</span> {Html(washName)}</h1>
<button onclick=""openControl()"">⚙ Управление</button>
<a class=""header-monitor-link"" href=""{p}/stats.html"">📊 Статистика</a>
<a class=""header-monitor-link"" href=""{p}/led-board.html"">📺 Табло LED</a>
<a class=""back-link"" href=""{p}/"">← Назад на главную</a>
</header>
<div class=""panel""><div class=""figures"">
<div class=""figure"">Датчиков<b id=""figTotalSpots"">{status.TotalSpots}</b></div>
<div class=""figure"">Занято<b id=""figOccupiedSpots"">{status.OccupiedSpots}</b></div>
<div class=""figure"">Постов<b id=""figTotalPosts"">{status.TotalPosts}</b></div>
<div class=""figure"">Красных<b id=""figRedLights"">{status.RedLightsCount}</b></div>
<div class=""figure"">Закрытых<b id=""figRedCrossLights"">{status.RedCrossLightsCount}</b></div>
<div class=""figure"">Помыто за сутки<b id=""figDailyWashed"">{status.DailyWashedCars}</b></div>
<div class=""figure"">Связь с контроллером<b id=""figTcp"">{(_tcpServer.GetConnectedClientsCount() > 0 ? "есть" : "нет")}</b></div>
</div></div>
");

            // Менеджер дублирует десятичный адрес под HEX-ключом ("160" → "A0"): показываем десятичные
            var ids = status.ControllerIds.Where(id => byte.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                && !status.ControllerIds.Any(o => o != id && byte.TryParse(o, NumberStyles.None, CultureInfo.InvariantCulture, out var ob) && ob.ToString("X2") == id)).ToList();
            // The filter above works like this. "A0" fails byte.TryParse because NumberStyles.None
            // rejects letters. A hex key made only of digits also parses, though: next to decimal
            // "16" the key "10" would pass the first test. The second clause drops it, because 16
            // formats as "10".
            if (ids.Count == 0)
                sb.Append("<div class=\"panel\"><h2>Контроллеры</h2><p>Нет данных от контроллеров.</p></div>\n");
            var labels = ControllerProtocol.ConfigBlockFieldLabelsRu;
            foreach (var cid in ids)
            {
                int posts = _parkingManager.GetControllerPostsCount(cid);
                var lights = _parkingManager.GetTrafficLights(cid);
                // Cannot throw here, because the filter already required every id to parse as a
                // plain decimal byte. The value is used only for the hex form in the heading, for
                // example "160" shows as 0xA0.
                byte b = byte.Parse(cid, CultureInfo.InvariantCulture);
                sb.Append($@"<div class=""panel controller"" data-controller=""{Html(cid)}"">
<h2>Контроллер {Html(cid)} (0x{b:X2}) · {Html(_parkingManager.GetControllerWashType(cid))} · постов: {posts}</h2>
<button class=""btn-gray"" onclick=""rebootController('{Html(cid)}')"">🔄 Перезагрузить (C8)</button>
<div class=""lights"">
");
                // The loop stops at the smaller of the post count and the lights array length, so
                // a short array is not indexed past its end. Light numbers are 1-based (n = i +
                // 1), matching the lamp ids and the numbers that setLight sends.
                for (int i = 0; i < posts && i < lights.Length; i++)
                {
                    int n = i + 1;
                    sb.Append($@"<div class=""light""><div>Пост {n}</div><div class=""lamp {Html(lights[i].Status)}"" id=""lamp-{Html(cid)}-{n}""></div>
<button class=""btn-green"" onclick=""setLight('{Html(cid)}',{n},'green')"">Зел.</button><button class=""btn-red"" onclick=""setLight('{Html(cid)}',{n},'red')"">Кр.</button><button class=""btn-cross"" onclick=""setLight('{Html(cid)}',{n},'red_cross')"">Крест</button><br>
<button onclick=""setClean('{Html(cid)}',{n},true)"">Уборка вкл</button><button class=""btn-gray"" onclick=""setClean('{Html(cid)}',{n},false)"">выкл</button></div>
");
                }
                sb.Append($@"</div>
<h3>Настройки контроллера (24 байта)</h3>
<table><tbody><tr>");
                // Emits 24 inputs, six per row: the row breaks at i = 6, 12 and 18, giving four
                // rows. Input ids are 1-based (set-{cid}-1 … set-{cid}-24), matching the 1…24
                // loops in readSettings and writeSettings. labels[i] relies on
                // ConfigBlockFieldLabelsRu having 24 entries.
                for (int i = 0; i < 24; i++)
                {
                    if (i > 0 && i % 6 == 0) sb.Append("</tr><tr>");
                    sb.Append($"<td>{Html(labels[i])}<br><input type=\"number\" min=\"0\" max=\"255\" id=\"set-{Html(cid)}-{i + 1}\" style=\"width:70px\"></td>");
                }
                sb.Append($@"</tr></tbody></table>
<button onclick=""readSettings('{Html(cid)}')"">Прочитать (C2)</button>
<button onclick=""writeSettings('{Html(cid)}')"">Записать (C3)</button>
<span class=""code-message"" id=""settings-msg-{Html(cid)}""></span>
</div>
");
            }

            sb.Append(@"<div class=""panel""><h2>Карта датчиков</h2>
<table><thead><tr><th>Контроллер</th><th>ДИП</th><th>Петля</th><th>Адрес</th><th>Состояние</th><th>Замер</th><th>Ноль</th><th>Чувств.</th><th>Порог</th><th></th></tr></thead><tbody>
");
            // Rows are keyed by their position i in status.Spots. The script looks up
            // window.DASHBOARD.spots[i] by the same index, so the order from /api/status must
            // match the render. refresh reloads the whole page when the spot count changes.
            for (int i = 0; i < status.Spots.Count; i++)
            {
                var s = status.Spots[i];
                // For "Петля 2" the ДИП column shows DipPeerAdress; otherwise it shows Adress1.
                // spotDip in the script applies the same rule when building the reset and save
                // requests.
                int dip = s.Isloop == "Петля 2" ? s.DipPeerAdress : s.Adress1;
                sb.Append($@"<tr id=""spot-{i}"" class=""{(s.IsOccupied ? "occupied" : "")}""><td>{Html(s.ControllerId)}</td><td>{dip}</td><td>{Html(s.Isloop)}</td><td>{s.Adress1}</td>
<td id=""spot-occ-{i}"">{(s.IsOccupied ? "занят" : "свободен")}</td><td id=""spot-zamer-{i}"">{s.Zamer}</td><td id=""spot-zero-{i}"">{s.Zero}</td>
<td><input type=""number"" id=""spot-sens-{i}"" value=""{s.Sens}"" style=""width:60px""></td><td><input type=""number"" id=""spot-porog-{i}"" value=""{s.Porog}"" style=""width:60px""></td>
<td><button class=""btn-gray"" onclick=""resetSpot({i})"">Обнулить (C0)</button><button onclick=""saveSpot({i})"">Сохранить (C1)</button></td></tr>
");
            }
            // colspan 10 spans the ten header columns of the table above.
            if (status.Spots.Count == 0)
                sb.Append("<tr><td colspan=\"10\">Датчики ещё не обнаружены</td></tr>\n");
            sb.Append(@"</tbody></table><p class=""code-message"" id=""spotMessage""></p></div>
<div class=""panel""><h2>Журнал событий</h2>
<div class=""counter-reset-fields"">
С <input type=""date"" id=""journalFrom""> по <input type=""date"" id=""journalTo"">
Посты <input type=""text"" id=""journalPosts"" placeholder=""1,2,3"" style=""width:90px"">
<select id=""journalOrder""><option value=""desc"">новые сверху</option><option value=""asc"">старые сверху</option></select>
<button onclick=""loadJournal()"">Показать</button>
<button class=""btn-stop"" onclick=""clearJournal()"">Очистить журнал</button>
</div>
<table><thead><tr><th>Время</th><th>Источник</th><th>Пост</th><th>Событие</th></tr></thead><tbody id=""journalBody""></tbody></table>
</div>
</div>
");
            // The snapshot is serialized with CamelCaseOptions, so the script reads
            // s.controllerId, s.isloop, s.dipPeerAdress and s.adress1. The C1 map stays keyed
            // "controller:ДИП", the key saveSpot builds from controllerId and spotDip.
            sb.Append("<script>window.DASHBOARD = ")
              .Append(JsonSerializer.Serialize(new { spots = status.Spots, c1 = status.C1PayloadByController }, CamelCaseOptions))
              .Append(";</script>\n<script>")
              .Append(DashboardScript)
              .Append("</script>\n</body>\n</html>");
            return sb.ToString();
        }

        /// <summary>
        /// The raw string is inserted as is, with no interpolation. In saveSpot, a 16-element C1
        /// payload is copied and sens/porog are written at indexes 1/2 for loop 1 or 7/8 for "Петля
        /// 2"; a payload of any other length is sent as null. loadJournal shifts atUtc by
        /// timezoneOffsetMinutes for display and sets each summary through textContent. The journal
        /// date fields start at today's UTC date from toISOString.
        /// </summary>
        private const string DashboardScript = """
var base = window.BASE_PATH || '';
function postJson(path, body) {
    return fetch(base + path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body || {}) })
        .then(function (r) { return r.json(); });
}
function say(id, d) {
    var el = document.getElementById(id);
    var ok = d.success !== undefined ? d.success : d.Success;
    el.className = 'code-message ' + (ok ? 'ok' : 'err');
    el.textContent = d.message || d.Message || '';
}
function openControl() {
    var code = prompt('Пароль доступа (4 символа):');
    if (code === null) return;
    postJson('/api/settings/verify-code', { code: code }).then(function (d) {
        if (d.success) location.href = base + '/tcp-control.html'; else alert('Неверный пароль');
    });
}
function setLight(cid, n, status) {
    postJson('/api/control/traffic-light', { controllerId: cid, lightNumber: n, status: status }).then(function (d) { say('spotMessage', d); });
}
function setClean(cid, n, on) {
    postJson('/api/control/post-clean', { controllerId: cid, postNumber: n, active: on }).then(function (d) { say('spotMessage', d); });
}
function rebootController(cid) {
    if (!confirm('Перезагрузить контроллер ' + cid + '?')) return;
    postJson('/api/controller/reboot', { ControllerId: cid }).then(function (d) { say('spotMessage', d); });
}
function readSettings(cid) {
    document.getElementById('settings-msg-' + cid).textContent = 'Чтение…';
    fetch(base + '/api/controller-settings?controllerId=' + encodeURIComponent(cid), { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (d) {
        if (d.success) {
            for (var i = 1; i <= 24; i++) document.getElementById('set-' + cid + '-' + i).value = d.settings['setting' + i];
            d.message = 'Настройки прочитаны';
        }
        say('settings-msg-' + cid, d);
    });
}
function writeSettings(cid) {
    var settings = {};
    for (var i = 1; i <= 24; i++) settings['setting' + i] = parseInt(document.getElementById('set-' + cid + '-' + i).value, 10) || 0;
    postJson('/api/controller-settings', { controllerId: cid, settings: settings }).then(function (d) { say('settings-msg-' + cid, d); });
}
function spotDip(s) { return s.isloop === 'Петля 2' ? s.dipPeerAdress : s.adress1; }
function resetSpot(i) {
    var s = window.DASHBOARD.spots[i];
    postJson('/api/controller/reset-spot', { controllerId: s.controllerId, dipDetectorAdress: spotDip(s), isloop: s.isloop, adress1: s.adress1, spotNumber: s.adress1 })
        .then(function (d) { say('spotMessage', d); });
}
function saveSpot(i) {
    var s = window.DASHBOARD.spots[i];
    var sens = parseInt(document.getElementById('spot-sens-' + i).value, 10) || 0;
    var porog = parseInt(document.getElementById('spot-porog-' + i).value, 10) || 0;
    var payload = (window.DASHBOARD.c1[s.controllerId + ':' + spotDip(s)] || []).slice();
    if (payload.length === 16) {
        var at = s.isloop === 'Петля 2' ? 7 : 1;
        payload[at] = sens;
        payload[at + 1] = porog;
    }
    postJson('/api/save-settings', { controllerId: s.controllerId, isloop: s.isloop, adress1: s.adress1, sens: sens, porog: porog, c1Payload: payload.length === 16 ? payload : null })
        .then(function (d) { say('spotMessage', d); });
}
function ymd(d) { return d.toISOString().slice(0, 10); }
function loadJournal() {
    var q = '?limit=200&from=' + document.getElementById('journalFrom').value + '&to=' + document.getElementById('journalTo').value +
        '&order=' + document.getElementById('journalOrder').value;
    var posts = document.getElementById('journalPosts').value.trim();
    if (posts) q += '&posts=' + encodeURIComponent(posts);
    fetch(base + '/api/event-journal' + q, { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (d) {
        var body = document.getElementById('journalBody');
        body.innerHTML = '';
        (d.events || []).forEach(function (e) {
            var local = new Date(new Date(e.atUtc).getTime() + (d.timezoneOffsetMinutes || 0) * 60000).toISOString().replace('T', ' ').slice(0, 19);
            var tr = document.createElement('tr');
            tr.innerHTML = '<td>' + local + '</td><td>' + (e.source === 'web' ? 'сайт' : 'контроллер') + '</td><td>' + (e.post || '') + '</td><td></td>';
            tr.lastChild.textContent = e.summary;
            body.appendChild(tr);
        });
        if (!d.events || d.events.length === 0) body.innerHTML = '<tr><td colspan="4">Нет событий</td></tr>';
    });
}
function clearJournal() {
    if (!confirm('Очистить журнал событий?')) return;
    postJson('/api/event-journal/clear').then(function () { loadJournal(); });
}
function refresh() {
    fetch(base + '/api/status', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (st) {
        if (st.spots.length !== window.DASHBOARD.spots.length) { location.reload(); return; }
        document.getElementById('figTotalSpots').textContent = st.totalSpots;
        document.getElementById('figOccupiedSpots').textContent = st.occupiedSpots;
        document.getElementById('figTotalPosts').textContent = st.totalPosts;
        document.getElementById('figRedLights').textContent = st.redLightsCount;
        document.getElementById('figRedCrossLights').textContent = st.redCrossLightsCount;
        document.getElementById('figDailyWashed').textContent = st.dailyWashedCars;
        document.getElementById('figTcp').textContent = st.tcpSessionActive ? 'есть' : 'нет';
        window.DASHBOARD.spots = st.spots;
        window.DASHBOARD.c1 = st.c1PayloadByController;
        st.spots.forEach(function (s, i) {
            document.getElementById('spot-' + i).className = s.isOccupied ? 'occupied' : '';
            document.getElementById('spot-occ-' + i).textContent = s.isOccupied ? 'занят' : 'свободен';
            document.getElementById('spot-zamer-' + i).textContent = s.zamer;
            document.getElementById('spot-zero-' + i).textContent = s.zero;
        });
    });
    document.querySelectorAll('.controller').forEach(function (block) {
        var cid = block.getAttribute('data-controller');
        fetch(base + '/api/traffic-lights?controllerId=' + cid, { cache: 'no-store' }).then(function (r) { return r.json(); }).then(function (lights) {
            lights.forEach(function (l) {
                var lamp = document.getElementById('lamp-' + cid + '-' + l.lightNumber);
                if (lamp) lamp.className = 'lamp ' + l.status;
            });
        });
    });
}
document.getElementById('journalFrom').value = ymd(new Date());
document.getElementById('journalTo').value = ymd(new Date());
loadJournal();
setInterval(refresh, 3000);
""";

        /// <summary> Страница статистики: элементы, которые читает GetStatsPageScript(), и сам скрипт. </summary>
        private string GenerateStatsHtml(string pathPrefix = "")
        {
            // A null prefix becomes "", as on the dashboard.
            string p = pathPrefix ?? "";
            // No data is rendered on the server: the total starts at 0 and the date range, post
            // filter, chart and empty-state blocks start hidden. The custom-period inputs and
            // checkboxes are empty until the embedded GetStatsPageScript() output runs in the
            // browser.
            return PageHead("Статистика", p) + $@"<header>
<h1>📊 Статистика помывок</h1>
<a class=""header-monitor-link"" href=""{p}/dashboard.html"">💻 Полный мониторинг</a>
<a class=""back-link"" href=""{p}/"">← Назад на главную</a>
</header>
<div class=""panel"">
<button class=""btn-period active"" data-period=""day"">День</button>
<button class=""btn-period"" data-period=""week"">Неделя</button>
<button class=""btn-period"" data-period=""month"">Месяц</button>
<button class=""btn-period"" data-period=""year"">Год</button>
<button class=""btn-period"" data-period=""custom"">Период</button>
<div id=""statsDates"" class=""counter-reset-fields"" style=""display:none"">
С <input type=""date"" id=""statsFrom""> по <input type=""date"" id=""statsTo""> <button id=""statsApplyRange"">Показать</button>
</div>
</div>
<div class=""panel"" id=""statsPostFilterSection"" style=""display:none"">
<h2>Посты</h2>
<div id=""statsPostCheckboxes""></div>
<button id=""statsPostsAll"">Все</button><button id=""statsPostsNone"" class=""btn-gray"">Ни одного</button>
</div>
<div class=""panel"">
<div class=""figures""><div class=""figure"">Помывок<b id=""statsTotal"">0</b></div></div>
<div class=""panel"" id=""statsPieSection"" style=""display:none"">
<label><input type=""radio"" name=""statsChartType"" value=""pie"" checked> Круговая</label>
<label><input type=""radio"" name=""statsChartType"" value=""bar""> Столбцы</label>
<p id=""statsChartHint"" class=""form-hint""></p>
<p id=""statsPieEmpty"" style=""display:none"">Нет данных о длительности помывок</p>
<div id=""statsPieWrap"">
<div id=""statsPieChartBlock""><canvas id=""statsPieCanvas"" width=""260"" height=""260""></canvas></div>
<div id=""statsBarChartBlock"" style=""display:none""><canvas id=""statsBarCanvas""></canvas></div>
<div id=""statsPieLegend""></div>
</div>
</div>
<table><thead><tr><th>№</th><th>Время</th><th>Пост</th><th>Длительность</th></tr></thead><tbody id=""statsTableBody""></tbody></table>
<p id=""statsEmpty"" style=""display:none"">Нет данных за выбранный период</p>
</div>
</div>
<script>{GetStatsPageScript()}</script>
</body>
</html>";
        }
    }
}
