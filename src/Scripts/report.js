// Client functions of the report wizard: the filters, kept in hfFilterTable as comma-separated JSON objects.
function ReportFilters() {
    var value = document.getElementById('hfFilterTable').value;
    return value ? JSON.parse('[' + value + ']') : [];
}

function SaveFilters(list) {
    document.getElementById('hfFilterTable').value = list.map(function (f) { return JSON.stringify(f); }).join(',');
    ShowFilters();
}

function AddFilter() {
    var field = document.getElementById('cmdColumn_Name'), cond = document.getElementById('cmbCondition');
    var value = document.getElementById('txtValue').value;
    if (field.value == '') {
        document.getElementById('lblSrcFilMsg').innerHTML = 'Please select a field';
        return;
    }
    document.getElementById('lblSrcFilMsg').innerHTML = '';
    var list = ReportFilters();
    list.push({ fld: field.options[field.selectedIndex].text, fldid: field.value, cnd: cond.options[cond.selectedIndex].text, cndid: cond.value, txt: value, val: value });
    SaveFilters(list);
    document.getElementById('txtValue').value = '';
}

function RemoveFilter(index) {
    var list = ReportFilters();
    list.splice(index, 1);
    SaveFilters(list);
}

function ShowFilters() {
    var box = document.getElementById('filterList');
    if (!box) return;
    var list = ReportFilters(), html = '';
    for (var i = 0; i < list.length; i++) {
        var text = (i + 1) + '. ' + list[i].fld + ' ' + list[i].cnd + ' ' + list[i].txt;
        html += '<div>' + text.replace(/&/g, '&amp;').replace(/</g, '&lt;') + ' <a href="#" onclick="RemoveFilter(' + i + ');return false;">remove</a></div>';
    }
    box.innerHTML = html;
}

window.addEventListener('load', ShowFilters);
