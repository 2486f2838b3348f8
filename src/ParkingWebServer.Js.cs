/*
 * Supplies the stats page script and the user instruction page as embedded strings, and handles
 * the TCP status, TCP stop and web-server restart endpoints. The script is browser code that calls
 * /api/stats, filters the returned events by post, and draws a table, a legend and a pie or bar
 * chart; the C# side only returns it as text. The TCP handlers read state from _tcpServer and
 * answer with JSON through SendResponse or ServeError from the core part of this class.
 */
using System;
using System.Net;

namespace Navigator_Server_v._1._0
{
    public partial class ParkingWebServer
    {
        /// <summary>
        /// Returns the script as one verbatim string, so each doubled quote inside becomes a single
        /// double quote in the output. The script runs once as an immediately invoked function,
        /// keeps lastStatsRaw and cachedPostStats as state shared by its functions, and loads
        /// today's figures on start.
        /// </summary>
        private static string GetStatsPageScript()
        {
            // API URLs are built as window.BASE_PATH plus the path, so an unset BASE_PATH gives
            // root-relative URLs such as /api/stats.
            return @"(function initStats() {
    var base = window.BASE_PATH || '';
    function apiUrl(path) { return base + path; }
    function pad(n) { return (n < 10 ? '0' : '') + n; }
    function dateToYmd(d) { return d.getFullYear() + '-' + pad(d.getMonth()+1) + '-' + pad(d.getDate()); }
    function pluralRu(n, one, few, many) {
        n = Math.abs(n) | 0;
        var m10 = n % 10, m100 = n % 100;
        if (m100 >= 11 && m100 <= 14) return many;
        if (m10 === 1) return one;
        if (m10 >= 2 && m10 <= 4) return few;
        return many;
    }
    function formatDurationYmdHm(sec) {
        sec = Math.round(sec);
        if (sec < 0) sec = 0;
        if (sec === 0) return '0 ' + pluralRu(0, 'минута', 'минуты', 'минут');
        if (sec < 60) return sec + ' ' + pluralRu(sec, 'секунда', 'секунды', 'секунд');
        var secLeft = sec;
        var y = Math.floor(secLeft / (365 * 24 * 3600)); secLeft %= (365 * 24 * 3600);
        var mo = Math.floor(secLeft / (30 * 24 * 3600)); secLeft %= (30 * 24 * 3600);
        var d = Math.floor(secLeft / (24 * 3600)); secLeft %= (24 * 3600);
        var h = Math.floor(secLeft / 3600); secLeft %= 3600;
        var mi = Math.floor(secLeft / 60);
        var parts = [];
        if (y > 0) parts.push(y + ' ' + pluralRu(y, 'год', 'года', 'лет'));
        if (mo > 0) parts.push(mo + ' ' + pluralRu(mo, 'месяц', 'месяца', 'месяцев'));
        if (d > 0) parts.push(d + ' ' + pluralRu(d, 'день', 'дня', 'дней'));
        if (h > 0) parts.push(h + ' ' + pluralRu(h, 'час', 'часа', 'часов'));
        if (mi > 0) parts.push(mi + ' ' + pluralRu(mi, 'минута', 'минуты', 'минут'));
        if (parts.length === 0) return '0 ' + pluralRu(0, 'минута', 'минуты', 'минут');
        return parts.join(' ');
    }
    function washCountWord(n) {
        n = n | 0;
        var m10 = n % 10, m100 = n % 100;
        if (m100 >= 11 && m100 <= 14) return 'помывок';
        if (m10 === 1) return 'помывка';
        if (m10 >= 2 && m10 <= 4) return 'помывки';
        return 'помывок';
    }
    var lastStatsRaw = null;
    var cachedPostStats = null;
    function normPostNum(e) {
        var p = e.postNumber;
        if (p == null || p < 1) p = 1;
        if (p > 20) p = 20;
        return p;
    }
    function getSelectedPostNumbers() {
        var box = document.getElementById('statsPostCheckboxes');
        if (!box) return [];
        var arr = [];
        box.querySelectorAll('input[type=checkbox]').forEach(function(cb) {
            if (cb.checked) arr.push(parseInt(cb.value, 10));
        });
        return arr;
    }
    function setupPostFilter(raw) {
        lastStatsRaw = raw;
        var section = document.getElementById('statsPostFilterSection');
        var box = document.getElementById('statsPostCheckboxes');
        if (!section || !box) return;
        var ev = raw.events || [];
        var mFromData = 1;
        ev.forEach(function(e) { mFromData = Math.max(mFromData, normPostNum(e)); });
        var wp = raw.washPostsCount || 1;
        var maxP = Math.min(20, Math.max(mFromData, wp, 1));
        box.innerHTML = '';
        for (var p = 1; p <= maxP; p++) {
            var lab = document.createElement('label');
            lab.className = 'stats-post-cb-label';
            var inp = document.createElement('input');
            inp.type = 'checkbox';
            inp.value = String(p);
            inp.checked = true;
            lab.appendChild(inp);
            lab.appendChild(document.createTextNode(' Пост ' + p));
            box.appendChild(lab);
        }
        section.style.display = 'block';
    }
    function buildFilteredPayload(raw) {
        var events = raw.events || [];
        if (events.length === 0) {
            return {
                total: 0,
                totalDurationSeconds: 0,
                washPostsCount: raw.washPostsCount || 1,
                periodSeconds: raw.periodSeconds || 0,
                idleSecondsAveragePerPost: null,
                events: [],
                timezoneOffsetMinutes: raw.timezoneOffsetMinutes
            };
        }
        var selected = getSelectedPostNumbers();
        if (!selected || selected.length === 0) {
            return { _empty: true, _reason: 'no_post_selected' };
        }
        var set = {};
        selected.forEach(function(p) { set[p] = true; });
        var fe = events.filter(function(e) { return set[normPostNum(e)]; });
        var nSel = selected.length;
        var periodSec = typeof raw.periodSeconds === 'number' ? raw.periodSeconds : 0;
        if (fe.length === 0) {
            return {
                total: 0,
                totalDurationSeconds: 0,
                washPostsCount: nSel,
                periodSeconds: periodSec,
                idleSecondsAveragePerPost: null,
                events: [],
                timezoneOffsetMinutes: raw.timezoneOffsetMinutes
            };
        }
        var totalDur = 0;
        fe.forEach(function(e) {
            var ds = e.durationSeconds;
            if (typeof ds === 'number' && !isNaN(ds) && ds > 0) totalDur += ds;
        });
        var idleAvg = null;
        if (totalDur <= 0) {
            idleAvg = null;
        } else {
            idleAvg = Math.max(0, nSel * periodSec - totalDur) / nSel;
        }
        return {
            total: fe.length,
            totalDurationSeconds: totalDur,
            washPostsCount: nSel,
            periodSeconds: periodSec,
            idleSecondsAveragePerPost: idleAvg,
            events: fe,
            timezoneOffsetMinutes: raw.timezoneOffsetMinutes
        };
    }
    function renderStatsView(data) {
        var elTotal = document.getElementById('statsTotal');
        var tbody = document.getElementById('statsTableBody');
        var empty = document.getElementById('statsEmpty');
        if (!elTotal || !tbody || !empty) {
            console.error('stats: elements not found', elTotal, tbody, empty);
            return;
        }
        if (data._empty && data._reason === 'no_post_selected') {
            elTotal.textContent = '—';
            tbody.innerHTML = '';
            empty.style.display = 'block';
            empty.textContent = 'Отметьте хотя бы один пост';
            hideStatsPie();
            return;
        }
        elTotal.textContent = data.total != null ? data.total : 0;
        tbody.innerHTML = '';
        if (!data.events || data.events.length === 0) {
            empty.style.display = 'block';
            empty.textContent = (lastStatsRaw && (lastStatsRaw.events || []).length > 0) ? 'Нет данных для выбранных постов' : 'Нет данных за выбранный период';
            hideStatsPie();
            return;
        }
        empty.style.display = 'none';
        var tzOffsetMin = data.timezoneOffsetMinutes != null ? data.timezoneOffsetMinutes : 0;
        data.events.forEach(function(e, i) {
            var tr = document.createElement('tr');
            var time = '';
            if (e.washedAt) {
                var utcMs = new Date(e.washedAt).getTime();
                var evtadorDate = new Date(utcMs + tzOffsetMin * 60 * 1000);
                time = evtadorDate.toLocaleString('ru-RU', { timeZone: 'UTC' });
            }
            var n = i + 1;
            var durText = '';
            if (typeof e.durationSeconds === 'number' && !isNaN(e.durationSeconds) && e.durationSeconds > 0) {
                durText = formatDurationYmdHm(e.durationSeconds);
            }
            var postNum = (e.postNumber != null && e.postNumber >= 1 && e.postNumber <= 20) ? e.postNumber : (e.postNumber || '—');
            tr.innerHTML = '<td>' + n + '</td><td>' + time + '</td><td>' + postNum + '</td><td>' + durText + '</td>';
            tbody.appendChild(tr);
        });
        updateStatsPie(data);
    }
    function applyPostFilter() {
        if (!lastStatsRaw) return;
        renderStatsView(buildFilteredPayload(lastStatsRaw));
    }
    function hideStatsPie() {
        var section = document.getElementById('statsPieSection');
        var legend = document.getElementById('statsPieLegend');
        if (legend) legend.innerHTML = '';
        if (section) section.style.display = 'none';
        cachedPostStats = null;
    }
    function computePostDurationStats(data) {
        var events = data.events || [];
        var byPost = {};
        var countByPost = {};
        var totalDur = 0;
        events.forEach(function(e) {
            var ds = e.durationSeconds;
            if (typeof ds === 'number' && !isNaN(ds) && ds > 0) {
                var p = e.postNumber;
                if (p == null || p < 1) p = 1;
                if (p > 20) p = 20;
                byPost[p] = (byPost[p] || 0) + ds;
                countByPost[p] = (countByPost[p] || 0) + 1;
                totalDur += ds;
            }
        });
        var posts = Object.keys(byPost).map(Number).sort(function(a, b) { return a - b; });
        var n = posts.length;
        var hueStep = n > 0 ? 360 / Math.max(n, 1) : 360;
        var periodSeconds = typeof data.periodSeconds === 'number' && !isNaN(data.periodSeconds) ? data.periodSeconds : 0;
        return { byPost: byPost, countByPost: countByPost, totalDur: totalDur, posts: posts, hueStep: hueStep, periodSeconds: periodSeconds };
    }
    function fillStatsLegend(stats) {
        var legend = document.getElementById('statsPieLegend');
        if (!legend) return;
        var byPost = stats.byPost;
        var countByPost = stats.countByPost || {};
        var totalDur = stats.totalDur;
        var posts = stats.posts;
        var hueStep = stats.hueStep;
        var periodSec = typeof stats.periodSeconds === 'number' && !isNaN(stats.periodSeconds) ? stats.periodSeconds : 0;
        legend.innerHTML = '';
        posts.forEach(function(postNum, idx) {
            var val = byPost[postNum];
            var cnt = countByPost[postNum] || 0;
            var frac = val / totalDur;
            var hue = (idx * hueStep) % 360;
            var color = 'hsl(' + hue + ', 65%, 50%)';
            var pct = (frac * 100).toFixed(1);
            if (pct.indexOf('.') >= 0) pct = pct.replace('.', ',');
            var idlePost = Math.max(0, periodSec - val);
            var li = document.createElement('li');
            li.innerHTML = '<span class=""stats-pie-swatch"" style=""background:' + color + '\x22></span> Пост ' + postNum + ' — ' + pct + '% (' + formatDurationYmdHm(val) + '), ' + cnt + ' ' + washCountWord(cnt) + ', простой: ' + formatDurationYmdHm(idlePost);
            legend.appendChild(li);
        });
    }
    function drawStatsPieChart(stats) {
        var canvas = document.getElementById('statsPieCanvas');
        if (!canvas) return;
        var ctx = canvas.getContext('2d');
        var byPost = stats.byPost;
        var totalDur = stats.totalDur;
        var posts = stats.posts;
        var hueStep = stats.hueStep;
        var w = canvas.width;
        var h = canvas.height;
        ctx.clearRect(0, 0, w, h);
        var cx = w / 2;
        var cy = h / 2;
        var r = Math.min(w, h) * 0.45;
        var a0 = -Math.PI / 2;
        posts.forEach(function(postNum, idx) {
            var val = byPost[postNum];
            var frac = val / totalDur;
            var sweep = frac * 2 * Math.PI;
            var a1 = a0 + sweep;
            var hue = (idx * hueStep) % 360;
            var color = 'hsl(' + hue + ', 65%, 50%)';
            ctx.beginPath();
            ctx.moveTo(cx, cy);
            ctx.arc(cx, cy, r, a0, a1, false);
            ctx.closePath();
            ctx.fillStyle = color;
            ctx.fill();
            ctx.strokeStyle = '#fff';
            ctx.lineWidth = 2;
            ctx.stroke();
            if (sweep >= 0.1) {
                var midAngle = a0 + sweep / 2;
                var tx = cx + Math.cos(midAngle) * r * 0.55;
                var ty = cy + Math.sin(midAngle) * r * 0.55;
                ctx.save();
                ctx.textAlign = 'center';
                ctx.textBaseline = 'middle';
                ctx.font = 'bold 15px Segoe UI, Arial, sans-serif';
                ctx.strokeStyle = 'rgba(0,0,0,0.35)';
                ctx.lineWidth = 2.5;
                ctx.strokeText(String(postNum), tx, ty);
                ctx.fillStyle = '#ffffff';
                ctx.fillText(String(postNum), tx, ty);
                ctx.restore();
            }
            a0 = a1;
        });
    }
    function drawStatsBarChart(stats) {
        var canvas = document.getElementById('statsBarCanvas');
        if (!canvas) return;
        var wrap = canvas.parentElement;
        var ctx = canvas.getContext('2d');
        var byPost = stats.byPost;
        var posts = stats.posts;
        var hueStep = stats.hueStep;
        var n = posts.length;
        if (n <= 0) return;
        var cssW = wrap.clientWidth;
        if (!cssW || cssW < 10) cssW = Math.min(400, (window.innerWidth || 400) - 32);
        cssW = Math.floor(Math.max(200, cssW));
        var cssH = 172;
        var dpr = Math.min(window.devicePixelRatio || 1, 2.5);
        canvas.width = Math.floor(cssW * dpr);
        canvas.height = Math.floor(cssH * dpr);
        canvas.style.width = cssW + 'px';
        canvas.style.height = cssH + 'px';
        ctx.setTransform(1, 0, 0, 1, 0, 0);
        ctx.scale(dpr, dpr);
        var W = cssW;
        var H = cssH;
        ctx.clearRect(0, 0, W, H);
        var padL = 8;
        var padR = 8;
        var padT = 6;
        var padB = 32;
        var cw = W - padL - padR;
        var ch = H - padT - padB;
        var maxVal = 0;
        posts.forEach(function(p) { maxVal = Math.max(maxVal, byPost[p]); });
        if (maxVal <= 0) return;
        var barSlot = cw / n;
        var barW = Math.min(barSlot * 0.62, 48);
        posts.forEach(function(postNum, idx) {
            var val = byPost[postNum];
            var bh = (val / maxVal) * ch;
            var x = padL + idx * barSlot + (barSlot - barW) / 2;
            var y = padT + ch - bh;
            var hue = (idx * hueStep) % 360;
            var color = 'hsl(' + hue + ', 65%, 50%)';
            ctx.fillStyle = color;
            ctx.fillRect(x, y, barW, bh);
            ctx.strokeStyle = 'rgba(255,255,255,0.9)';
            ctx.lineWidth = 1;
            ctx.strokeRect(x, y, barW, bh);
            ctx.fillStyle = '#2d3748';
            ctx.font = '12px Segoe UI, Arial, sans-serif';
            ctx.textAlign = 'center';
            ctx.textBaseline = 'top';
            var cx = padL + idx * barSlot + barSlot / 2;
            ctx.fillText(String(postNum), cx, H - 22);
        });
    }
    function syncStatsChartView() {
        if (!cachedPostStats) return;
        var pieBlock = document.getElementById('statsPieChartBlock');
        var barBlock = document.getElementById('statsBarChartBlock');
        var rad = document.querySelector('input[name=statsChartType]:checked');
        var type = rad ? rad.value : 'pie';
        var hintEl = document.getElementById('statsChartHint');
        if (hintEl) {
            hintEl.textContent = type === 'pie'
                ? 'Круг — 100% суммарного времени моек за период; каждый сектор — доля поста.'
                : 'Высота столбца — время мойки на посте (масштаб — по максимуму среди постов).';
        }
        if (pieBlock) pieBlock.style.display = type === 'pie' ? '' : 'none';
        if (barBlock) barBlock.style.display = type === 'bar' ? '' : 'none';
        if (type === 'pie') drawStatsPieChart(cachedPostStats);
        else drawStatsBarChart(cachedPostStats);
    }
    function updateStatsPie(data) {
        var section = document.getElementById('statsPieSection');
        var wrap = document.getElementById('statsPieWrap');
        var emptyP = document.getElementById('statsPieEmpty');
        var legend = document.getElementById('statsPieLegend');
        var events = data.events || [];
        if (!section || !legend) return;
        var stats = computePostDurationStats(data);
        var totalDur = stats.totalDur;
        if (totalDur <= 0) {
            cachedPostStats = null;
            legend.innerHTML = '';
            section.style.display = events.length > 0 ? 'block' : 'none';
            if (wrap) wrap.style.display = 'none';
            if (emptyP) emptyP.style.display = events.length > 0 ? 'block' : 'none';
            return;
        }
        cachedPostStats = stats;
        if (wrap) wrap.style.display = '';
        if (emptyP) emptyP.style.display = 'none';
        section.style.display = 'block';
        fillStatsLegend(stats);
        syncStatsChartView();
    }
    function loadStats(from, to) {
        var fromStr = dateToYmd(from);
        var toEnd = new Date(to.getTime() - 1);
        var toStr = dateToYmd(toEnd);
        var url = apiUrl('/api/stats?from=' + encodeURIComponent(fromStr) + '&to=' + encodeURIComponent(toStr));
        fetch(url)
            .then(function(r) { if (!r.ok) throw new Error('HTTP ' + r.status); return r.json(); })
            .then(function(data) {
                setupPostFilter(data);
                renderStatsView(buildFilteredPayload(data));
            })
            .catch(function(err) {
                console.error('stats: load error', err);
                lastStatsRaw = null;
                var pf = document.getElementById('statsPostFilterSection');
                if (pf) pf.style.display = 'none';
                var pcb = document.getElementById('statsPostCheckboxes');
                if (pcb) pcb.innerHTML = '';
                var elTotal = document.getElementById('statsTotal');
                var tbody = document.getElementById('statsTableBody');
                var empty = document.getElementById('statsEmpty');
                if (elTotal) elTotal.textContent = '0';
                if (tbody) tbody.innerHTML = '';
                hideStatsPie();
                if (empty) { empty.style.display = 'block'; empty.textContent = 'Ошибка загрузки'; }
            });
    }
    function setRange(period) {
        var now = new Date();
        var from, to;
        if (period === 'day') {
            from = new Date(now.getFullYear(), now.getMonth(), now.getDate());
            to = new Date(from.getTime());
            to.setDate(to.getDate() + 1);
        } else if (period === 'week') {
            var d = now.getDay();
            var mon = d === 0 ? -6 : 1 - d;
            from = new Date(now.getFullYear(), now.getMonth(), now.getDate() + mon);
            from.setHours(0,0,0,0);
            to = new Date(from.getTime());
            to.setDate(to.getDate() + 7);
        } else if (period === 'month') {
            from = new Date(now.getFullYear(), now.getMonth(), 1);
            to = new Date(now.getFullYear(), now.getMonth() + 1, 1);
        } else if (period === 'year') {
            from = new Date(now.getFullYear(), 0, 1);
            to = new Date(now.getFullYear() + 1, 0, 1);
        } else {
            return;
        }
        loadStats(from, to);
    }
    document.body.addEventListener('click', function(e) {
        var btn = e.target.closest ? e.target.closest('.btn-period') : null;
        if (!btn && e.target.classList && e.target.classList.contains('btn-period')) btn = e.target;
        if (btn) {
            var period = btn.getAttribute('data-period');
            if (period) {
                document.querySelectorAll('.btn-period').forEach(function(b) { b.classList.remove('active'); });
                btn.classList.add('active');
                var datesDiv = document.getElementById('statsDates');
                if (datesDiv) datesDiv.style.display = period === 'custom' ? 'flex' : 'none';
                if (period !== 'custom') setRange(period);
            }
            return;
        }
        var applyBtn = e.target.id === 'statsApplyRange' ? e.target : (e.target.closest ? e.target.closest('#statsApplyRange') : null);
        if (applyBtn) {
            var fromInput = document.getElementById('statsFrom');
            var toInput = document.getElementById('statsTo');
            if (fromInput && toInput && fromInput.value && toInput.value) loadStats(new Date(fromInput.value + 'T00:00:00'), new Date(toInput.value + 'T23:59:59'));
            return;
        }
        if (e.target.id === 'statsPostsAll') {
            document.querySelectorAll('#statsPostCheckboxes input[type=checkbox]').forEach(function(cb) { cb.checked = true; });
            applyPostFilter();
            return;
        }
        if (e.target.id === 'statsPostsNone') {
            document.querySelectorAll('#statsPostCheckboxes input[type=checkbox]').forEach(function(cb) { cb.checked = false; });
            applyPostFilter();
            return;
        }
    });
    document.body.addEventListener('change', function(e) {
        if (e.target && e.target.closest && e.target.closest('#statsPostCheckboxes')) applyPostFilter();
        if (e.target && e.target.name === 'statsChartType') syncStatsChartView();
    });
    var today = new Date();
    var fromInput = document.getElementById('statsFrom');
    var toInput = document.getElementById('statsTo');
    if (fromInput) fromInput.value = today.toISOString().slice(0,10);
    if (toInput) toInput.value = today.toISOString().slice(0,10);
    (function setupStatsBarResize() {
        var block = document.getElementById('statsBarChartBlock');
        if (!block) return;
        function redrawBarIfNeeded() {
            var r = document.querySelector('input[name=statsChartType]:checked');
            if (r && r.value === 'bar' && cachedPostStats) drawStatsBarChart(cachedPostStats);
        }
        if (typeof ResizeObserver !== 'undefined') {
            var ro = new ResizeObserver(function() { redrawBarIfNeeded(); });
            ro.observe(block);
        }
        window.addEventListener('resize', function() { redrawBarIfNeeded(); });
        window.addEventListener('orientationchange', function() { redrawBarIfNeeded(); });
    })();
    setRange('day');
})();
";
        }
        /// <summary>
        /// Builds a fixed instruction page in which mainHref fills both back links; HandleRequest
        /// passes the proxy prefix plus a slash, so the links lead to the root page under that
        /// prefix.
        /// </summary>
        private static string GetDescriptionHtmlEmbedded(string baseHref, string mainHref)
        {
            return "<!DOCTYPE html>\n<html lang=\"ru\">\n<head>\n<meta charset=\"UTF-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n<title>Инструкция пользователя</title>\n<style>\n*{box-sizing:border-box} body{font-family:'Segoe UI',sans-serif;max-width:800px;margin:0 auto;padding:24px;color:#333;line-height:1.5}\nh1{font-size:1.6rem;color:#1a202c;border-bottom:2px solid #2d3748;padding-bottom:8px;margin-top:0}\nh2{font-size:1.25rem;color:#2d3748;margin-top:24px} h3{font-size:1.1rem;color:#4a5568;margin-top:18px} h4{font-size:1rem;color:#4a5568;margin-top:14px}\np{margin:0.6em 0} ul{margin:0.5em 0;padding-left:1.5em} li{margin:0.3em 0}\ntable{border-collapse:collapse;width:100%;margin:12px 0;font-size:0.95rem} th,td{border:1px solid #cbd5e0;padding:8px 12px;text-align:left}\nth{background:#edf2f7;font-weight:600} tr:nth-child(even){background:#f7fafc} hr{border:none;border-top:1px solid #e2e8f0;margin:20px 0}\nstrong{color:#2d3748} code{background:#edf2f7;padding:2px 6px;border-radius:4px;font-size:0.9em}\n.description-back{display:inline-block;margin-bottom:16px;color:#4a6fa5;text-decoration:none}.description-back:hover{text-decoration:underline}\n.app-footer{text-align:center;padding:20px 30px;margin-top:24px;font-size:12px;color:#6b7280;border-radius:20px;box-shadow:0 10px 30px rgba(0,0,0,0.1);max-width:1200px;margin-left:auto;margin-right:auto;background:#f8f9fa}\n.app-footer a{color:#4a6fa5;text-decoration:none}.app-footer a:hover{text-decoration:underline}\n</style>\n</head>\n<body>\n<p><a href=\"" + mainHref + "\" class=\"description-back\">← Назад на главную</a></p>\n<h1>Инструкция пользователя</h1>\n<h2>Назначение</h2>\n<p>Программа для мониторинга и управления автомойкой: посты, светофоры, реле, подсчёт помытых машин за сутки, настройки. Работа через браузер: <code>http://адрес:порт/</code>.</p>\n<hr>\n<h2>Страницы</h2>\n<h3>1. Входная страница</h3>\n<p>Три карточки: <strong>📱 Мониторинг оператора</strong> (без пароля), <strong>💻 Полный мониторинг</strong> (по паролю), <strong>📄 Инструкция пользователя</strong>.</p>\n<h3>2. Полный мониторинг</h3>\n<p>После ввода пароля: заголовок с 💧 (настройки по паролю), «← Назад на главную», статистика, карта датчиков, контроллеры. «⚙ Управление» — по паролю.</p>\n<h3>3. Мониторинг оператора</h3>\n<p>Светофоры и (при включённой настройке) реле. «← Назад на главную». Реле включаются в Управлении → Дополнительные настройки.</p>\n<h3>4. Управление</h3>\n<p>💧 или «⚙ Управление» → пароль. Блоки: Настройки TCP, Название мойки, Пароль доступа, <strong>Дополнительные настройки</strong> (реле на мониторинге — галочка; время обнуления счётчика — часы и минуты). «Назад к мониторингу» — на полный мониторинг.</p>\n<hr>\n<h2>Памятка</h2>\n<table><thead><tr><th>Действие</th><th>Где</th></tr></thead><tbody>\n<tr><td>Мониторинг оператора</td><td>Входная → 📱 Мониторинг оператора</td></tr>\n<tr><td>Полный мониторинг</td><td>Входная → 💻 Полный мониторинг → пароль</td></tr>\n<tr><td>Управление</td><td>💧 или ⚙ Управление → пароль</td></tr>\n<tr><td>Реле на мониторинге</td><td>Управление → Дополнительные настройки → галочка</td></tr>\n<tr><td>Время обнуления счётчика</td><td>Управление → Дополнительные настройки → часы:минуты</td></tr>\n</tbody></table>\n<hr>\n<p>«Помыто за сутки»: красный светофор не менее заданного времени (Управление → Дополнительные настройки) → зелёный. Счётчик обнуляется в заданное время.</p>\n<p><a href=\"" + mainHref + "\" class=\"description-back\">← Назад на главную</a></p>\n<footer class=\"app-footer\">© Мойка-Контроль <a href=\"https://www.washcontrol.example\" target=\"_blank\" rel=\"noopener\">www.washcontrol.example</a></footer>\n</body>\n</html>";
        }
        private void ServeTcpControlJavaScript(HttpListenerResponse response)
        {
            // The script text comes from GetTcpControlJavaScript, and SendResponse appends
            // charset=utf-8 to this content type.
            SendResponse(response, "application/javascript", GetTcpControlJavaScript());
        }
        private void ServeTcpStatus(HttpListenerResponse response)
        {
            try
            {
                // The constructor accepts a null TCP server, so this check turns that case into
                // the error reply below instead of a null dereference.
                if (_tcpServer == null)
                {
                    throw new InvalidOperationException("TCP сервер не инициализирован");
                }
                bool isRunning = _tcpServer.IsRunning;
                int port = _tcpServer.Port;
                string address = _tcpServer.Address;
                int connectedClientsCount = _tcpServer.GetConnectedClientsCount();
                int[] connectedControllerIds = _tcpServer.GetConnectedControllerIds();
                int? primaryConnectedControllerId = _tcpServer.GetPrimaryConnectedControllerId();
                // These property names become the JSON keys; startTime is formatted as HH:mm:ss,
                // or as a fixed not-started text when StartTime is null.
                var status = new
                {
                    isRunning,
                    port,
                    address,
                    clientsCount = connectedClientsCount,
                    connectedControllerIds,
                    primaryConnectedControllerId,
                    startTime = _tcpServer.StartTime?.ToString("HH:mm:ss") ?? "Не запущен"
                };
                // WriteIndented false is also the serializer default, so the reply is compact
                // single-line JSON.
                string s = System.Text.Json.JsonSerializer.Serialize(status, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false
                });
                SendResponse(response, "application/json", s);
                // Logs every status request, so a page that polls this endpoint writes one console
                // line per poll.
                Console.WriteLine($"✅ Отправлен статус TCP сервера: порт={status.port}, работает={status.isRunning}, клиентов={status.clientsCount}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Ошибка получения статуса TCP сервера: " + ex.Message);
                // A failure still answers with the default 200 status and the same basic fields
                // set to zero or false, plus error and message, so a client reading isRunning sees
                // false rather than an HTTP error.
                string errorResponse = System.Text.Json.JsonSerializer.Serialize(new
                {
                    isRunning = false,
                    port = 0,
                    address = "0.0.0.0",
                    clientsCount = 0,
                    error = "Ошибка",
                    message = ex.Message
                });
                SendResponse(response, "application/json", errorResponse);
            }
        }

        private void ServeTcpStop(HttpListenerResponse response)
        {
            try
            {
                // If Stop throws, ServeError answers 500 with the message; success is reported
                // only after Stop returns.
                _tcpServer.Stop();
                var result = new
                {
                    success = true,
                    message = "TCP сервер остановлен",
                    isRunning = false,
                    stopTime = DateTime.Now.ToString("HH:mm:ss")
                };
                string s = System.Text.Json.JsonSerializer.Serialize(result);
                SendResponse(response, "application/json", s);
            }
            catch (Exception ex)
            {
                ServeError(response, ex);
            }
        }
        private void ServeTcpRestartWebServer(HttpListenerResponse response)
        {
            try
            {
                Console.WriteLine("🔄 Запрос перезапуска веб-сервера...");
                var result = new
                {
                    success = true,
                    message = "Веб-сервер перезапускается...",
                    restartTime = DateTime.Now.ToString("HH:mm:ss")
                };
                string s = System.Text.Json.JsonSerializer.Serialize(result);
                // The reply is written and its stream closed before Restart, so the caller gets
                // its answer before this listener is stopped; Restart then ends this accept loop
                // and opens a new listener on the same port.
                SendResponse(response, "application/json", s);
                // An exception from Restart reaches the catch below after the response is already
                // closed, so the error reply there is only logged by SendResponse.
                Restart();
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Ошибка перезапуска веб-сервера: " + ex.Message);
                string errorResponse = System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = ex.Message
                });
                SendResponse(response, "application/json", errorResponse);
            }
        }
    }
}
