// Loads a partial view into the element with the id target (posting body when given).
function mmLoad(url, target, body) {
    return fetch(url, { method: body ? 'POST' : 'GET', body: body, credentials: 'same-origin' })
        .then(function (response) { return response.text(); })
        .then(function (html) { document.getElementById(target).innerHTML = html; });
}

// Posts a form and shows its answer in the element with the id target.
function mmPost(form, target, then) {
    mmLoad(form.action, target, new FormData(form)).then(then);
    return false;
}

// Sends a CSV file to url and shows the objects it names in the element with the id target.
function mmCsv(input, url, target) {
    var body = new FormData();
    body.append('csv', input.files[0]);
    mmLoad(url, target, body);
}

// Elements with data-load get the partial view at that address when the page opens.
document.addEventListener('DOMContentLoaded', function () {
    document.querySelectorAll('[data-load]').forEach(function (element) {
        mmLoad(element.getAttribute('data-load'), element.id);
    });
});
