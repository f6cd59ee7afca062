// The admin's one shared grid script. A <table class="grid" data-read="…_Read url" data-columns="Member,…">
// is filled from its read action, which gets Kendo's request fields: page, pageSize, sort ("Member-asc"),
// filter ("Member~eq~'value'~and~…", from the inputs of <form data-grid="tableId"> once it is submitted) and data-extra fields.
// data-link="url with {Member}" adds a link to each row (data-link-missing for rows whose ContentId is null); a th with
// data-member sorts by it; data-edit-form="formId" an edit button that copies the row into
// that form, data-destroy="url" a delete button that posts the row. A <form class="grid-edit" data-grid-edit="tableId"
// data-create="url" data-update="url"> posts its fields (to data-update when its Id is set) and reloads the grid;
// the answer's errors or HTML go into #formId-result.
(function () {
    function post(url, body, form, table) {
        return fetch(url, { method: 'POST', body: body, credentials: 'same-origin' }).then(function (r) { return r.text(); }).then(function (t) {
            var result = form && document.getElementById(form.id + '-result'), json = null;
            try { json = JSON.parse(t); } catch (e) { }
            if (result) {
                if (json && json.Errors) result.textContent = Object.keys(json.Errors).map(function (k) { return json.Errors[k].errors.join(' '); }).join(' ');
                else if (typeof json === 'string') result.textContent = json;
                else if (!json) {
                    var html = document.createElement('div');
                    html.innerHTML = t;
                    var errors = html.querySelector('.validation-summary-errors');
                    result.textContent = (errors || html).textContent.trim();
                }
                else result.textContent = '';
            }
            if (table) load(table, +table.getAttribute('data-page') || 1);
        });
    }

    function fields(row) {
        var body = new URLSearchParams();
        Object.keys(row).forEach(function (k) { if (row[k] !== null && typeof row[k] !== 'object') body.append(k, row[k]); });
        return body;
    }

    function button(label, action) {
        var b = document.createElement('button');
        b.type = 'button';
        b.textContent = label;
        b.addEventListener('click', action);
        return b;
    }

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
        if (form && form.hasAttribute('data-active')) Array.prototype.forEach.call(form.elements, function (e) {
            var kind = e.getAttribute('data-kind');
            if (e.name && e.value) filters.push(e.name + '~' + (e.getAttribute('data-op') || 'eq') + '~' + (kind === 'date' ? "datetime'" + e.value + "'" : kind === 'number' ? e.value : "'" + e.value.replace(/'/g, "''") + "'"));
        });
        if (filters.length) body.append('filter', filters.join('~and~'));
        fetch(table.getAttribute('data-read'), { method: 'POST', body: body, credentials: 'same-origin' })
            .then(function (r) { return r.json(); })
            .then(function (result) {
                var tbody = table.tBodies[0];
                tbody.innerHTML = '';
                (result.Data || []).forEach(function (row) {
                    var tr = tbody.insertRow();
                    table.getAttribute('data-columns').split(',').forEach(function (c) { tr.insertCell().textContent = text(row[c]); });
                    var link = row.ContentId === null && table.getAttribute('data-link-missing') || table.getAttribute('data-link');
                    if (link) {
                        var a = document.createElement('a');
                        a.href = link.replace(/\{(\w+)\}/g, function (m, k) { return encodeURIComponent(row[k]); });
                        a.textContent = table.getAttribute('data-link-text') || 'Düzenle';
                        tr.insertCell().appendChild(a);
                    }
                    var form = document.getElementById(table.getAttribute('data-edit-form')), destroy = table.getAttribute('data-destroy');
                    if (form) tr.insertCell().appendChild(button('Düzenle', function () {
                        Array.prototype.forEach.call(form.elements, function (e) {
                            if (!(e.name in row)) return;
                            if (e.type === 'checkbox') e.checked = !!row[e.name]; else e.value = row[e.name] == null ? '' : row[e.name];
                        });
                    }));
                    if (destroy) tr.insertCell().appendChild(button('Sil', function () { post(destroy, fields(row), null, table); }));
                });
                table.setAttribute('data-page', page);
                var info = document.getElementById(table.id + '-total');
                if (info) info.textContent = 'Sayfa ' + page + ', toplam ' + result.Total;
            });
    }

    // A <form data-target="elementId"> posts by fetch and shows the answer (a partial view) in that element.
    document.addEventListener('submit', function (e) {
        var form = e.target, target = document.getElementById(form.getAttribute('data-target'));
        if (!target) return;
        e.preventDefault();
        fetch(form.action, { method: 'POST', body: new FormData(form), credentials: 'same-origin' })
            .then(function (r) { return r.text(); })
            .then(function (t) { target.innerHTML = t; document.dispatchEvent(new Event('talnovio:loaded')); });
    });

    window.talnovioGrid = load;
    document.addEventListener('DOMContentLoaded', function () {
        Array.prototype.forEach.call(document.querySelectorAll('select[data-options]'), function (select) {
            fetch(select.getAttribute('data-options'), { credentials: 'same-origin' }).then(function (r) { return r.json(); }).then(function (items) {
                items.forEach(function (item) { select.add(new Option(item.Text, item.Value == null ? '' : item.Value)); });
            });
        });
        Array.prototype.forEach.call(document.querySelectorAll('table.grid'), function (table) {
            load(table, 1);
            var form = document.querySelector('form[data-grid="' + table.id + '"]');
            if (form) form.addEventListener('submit', function (e) { e.preventDefault(); form.setAttribute('data-active', ''); load(table, 1); });
            Array.prototype.forEach.call(table.querySelectorAll('th[data-member]'), function (th) {
                th.addEventListener('click', function () {
                    var member = th.getAttribute('data-member');
                    table.setAttribute('data-sort', member + (table.getAttribute('data-sort') === member + '-asc' ? '-desc' : '-asc'));
                    load(table, 1);
                });
            });
            Array.prototype.forEach.call(document.querySelectorAll('form[data-grid-edit="' + table.id + '"]'), function (edit) {
                edit.addEventListener('submit', function (e) {
                    e.preventDefault();
                    var id = edit.elements.Id && +edit.elements.Id.value;
                    post(edit.getAttribute(id ? 'data-update' : 'data-create'), new URLSearchParams(new FormData(edit)), edit, table).then(function () { edit.reset(); });
                });
            });
            Array.prototype.forEach.call(document.querySelectorAll('[data-grid-page="' + table.id + '"]'), function (b) {
                b.addEventListener('click', function () { load(table, Math.max(1, +table.getAttribute('data-page') + +b.getAttribute('data-step'))); });
            });
        });
    });
})();
