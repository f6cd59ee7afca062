// The admin's one shared grid script. A <table class="grid" data-read="…_Read url" data-columns="Member,…">
// is filled from its read action, which gets Kendo's request fields: page, pageSize, sort ("Member-asc"),
// filter ("Member~eq~'value'~and~…", from the inputs of <form data-grid="tableId">) and data-extra fields.
// data-link="url with {Member}" adds a link to each row.
(function () {
    function text(value) {
        var date = /^\/Date\((-?\d+)\)\/$/.exec(value);
        return value == null ? '' : date ? new Date(+date[1]).toLocaleString() : String(value);
    }

    function load(table, page) {
        var body = new URLSearchParams(table.getAttribute('data-extra') || '');
        body.append('page', page);
        body.append('pageSize', table.getAttribute('data-page-size') || '20');
        if (table.getAttribute('data-sort')) body.append('sort', table.getAttribute('data-sort'));
        var form = document.querySelector('form[data-grid="' + table.id + '"]'), filters = [];
        if (form) Array.prototype.forEach.call(form.elements, function (e) {
            if (e.name && e.value) filters.push(e.name + '~' + (e.getAttribute('data-op') || 'eq') + "~'" + e.value.replace(/'/g, "''") + "'");
        });
        if (filters.length) body.append('filter', filters.join('~and~'));
        fetch(table.getAttribute('data-read'), { method: 'POST', body: body, credentials: 'same-origin' })
            .then(function (r) { return r.json(); })
            .then(function (result) {
                var tbody = table.tBodies[0], link = table.getAttribute('data-link');
                tbody.innerHTML = '';
                (result.Data || []).forEach(function (row) {
                    var tr = tbody.insertRow();
                    table.getAttribute('data-columns').split(',').forEach(function (c) { tr.insertCell().textContent = text(row[c]); });
                    if (link) {
                        var a = document.createElement('a');
                        a.href = link.replace(/\{(\w+)\}/g, function (m, k) { return encodeURIComponent(row[k]); });
                        a.textContent = table.getAttribute('data-link-text') || 'Düzenle';
                        tr.insertCell().appendChild(a);
                    }
                });
                table.setAttribute('data-page', page);
                var info = document.getElementById(table.id + '-total');
                if (info) info.textContent = 'Sayfa ' + page + ', toplam ' + result.Total;
            });
    }

    window.talnovioGrid = load;
    document.addEventListener('DOMContentLoaded', function () {
        Array.prototype.forEach.call(document.querySelectorAll('table.grid'), function (table) {
            load(table, 1);
            var form = document.querySelector('form[data-grid="' + table.id + '"]');
            if (form) form.addEventListener('submit', function (e) { e.preventDefault(); load(table, 1); });
            Array.prototype.forEach.call(document.querySelectorAll('[data-grid-page="' + table.id + '"]'), function (b) {
                b.addEventListener('click', function () { load(table, Math.max(1, +table.getAttribute('data-page') + +b.getAttribute('data-step'))); });
            });
        });
    });
})();
