// Client functions of the compose e-mail page (Default2.aspx).
var panelFields = { tblCC: 'hfshowCC', tblBCC: 'hfshowBCC', tblAttachments: 'hfshowAttach' };

function ShowHidePanel(table, link, label, field) {
    var t = document.getElementById(table);
    var show = t.style.display == 'none';
    t.style.display = show ? 'block' : 'none';
    if (label != '') {
        document.getElementById(link).innerHTML = show ? 'Remove ' + label : label;
    }
    document.getElementById(panelFields[table]).value = show ? '1' : '';
    if (show) {
        document.getElementById(field).focus();
    }
}

function UpdateRelatedTo() {
    var related = document.getElementById('txtRelatedTo');
    if (related.value.indexOf(':') > -1) {
        related.value = related.value.substring(0, related.value.indexOf(':')).replace(/\s+$/, '') + ' : ' + document.getElementById('txtTo').value;
    }
}

function ReEnableSendButton() {
    document.getElementById('btnSend').removeAttribute('disabled');
    document.getElementById('btnSendTop').removeAttribute('disabled');
}

function OpenLookup(hf, txt, emailField, pk, pgs_id) {
    window.open('Lookup.aspx?pgs_id=' + encodeURIComponent(pgs_id) + '&CnID=' + encodeURIComponent(emailField) +
        '&hf=' + encodeURIComponent(hf) + '&txt=' + encodeURIComponent(txt), 'lookup', 'width=500,height=400,scrollbars=yes');
}
