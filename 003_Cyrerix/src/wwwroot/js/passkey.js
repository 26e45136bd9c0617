// Passkeys (WebAuthn) against the /Account/Passkey endpoints. The server's options carry binary
// fields as base64url text; they are turned into bytes for navigator.credentials, and the
// credential's bytes go back as base64url. The token from each options call is sent back with the
// credential.
(function () {
    function toBytes(text) {
        var b64 = text.replace(/-/g, '+').replace(/_/g, '/');
        var bin = atob(b64 + '==='.slice((b64.length + 3) % 4));
        var bytes = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
        return bytes;
    }

    function toText(buffer) {
        var bytes = new Uint8Array(buffer);
        var bin = '';
        for (var i = 0; i < bytes.length; i++) bin += String.fromCharCode(bytes[i]);
        return btoa(bin).replace(/\+/g, '-').replace(/\//g, '_').replace(/=+$/, '');
    }

    function descriptors(list) {
        return (list || []).map(function (c) { return Object.assign({}, c, { id: toBytes(c.id) }); });
    }

    // Account page: registers a new passkey for the signed-in user. Returns "ok", or the error
    // text shown under the button (it contains "NotAllowed" when the user cancelled).
    window.passkeyRegisterFlow = async function (friendlyName) {
        if (!window.PublicKeyCredential) return 'This browser does not support passkeys.';
        var r1 = await fetch('Account/Passkey/RegisterOptions', { method: 'POST' });
        if (!r1.ok) return 'Could not start passkey registration.';
        var d1 = await r1.json();
        var o = d1.options;
        var publicKey = Object.assign({}, o, {
            challenge: toBytes(o.challenge),
            user: Object.assign({}, o.user, { id: toBytes(o.user.id) }),
            excludeCredentials: descriptors(o.excludeCredentials)
        });
        var cred;
        try {
            cred = await navigator.credentials.create({ publicKey: publicKey });
        } catch (e) {
            return e.name + ': ' + e.message;
        }
        var credential = {
            id: cred.id,
            rawId: toText(cred.rawId),
            type: cred.type,
            response: {
                attestationObject: toText(cred.response.attestationObject),
                clientDataJSON: toText(cred.response.clientDataJSON),
                transports: cred.response.getTransports ? cred.response.getTransports() : []
            },
            clientExtensionResults: cred.getClientExtensionResults()
        };
        var r2 = await fetch('Account/Passkey/RegisterComplete', {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ token: d1.token, credential: credential, friendlyName: friendlyName })
        });
        return r2.ok ? 'ok' : 'Passkey registration failed.';
    };

    // Account page: removes one of the user's passkeys by its id.
    window.passkeyDelete = async function (id) {
        var r = await fetch('Account/Passkey/' + encodeURIComponent(id), { method: 'DELETE' });
        return r.ok;
    };

    // Login page: takes the AssertOptions options as JSON, asks the browser for a passkey and
    // returns the assertion as JSON for AssertComplete. Errors (NotAllowedError on cancel) are
    // left to the caller.
    window.passkeyAssert = async function (optionsJson) {
        var o = JSON.parse(optionsJson);
        var publicKey = Object.assign({}, o, {
            challenge: toBytes(o.challenge),
            allowCredentials: descriptors(o.allowCredentials)
        });
        var cred = await navigator.credentials.get({ publicKey: publicKey });
        return JSON.stringify({
            id: cred.id,
            rawId: toText(cred.rawId),
            type: cred.type,
            response: {
                authenticatorData: toText(cred.response.authenticatorData),
                clientDataJSON: toText(cred.response.clientDataJSON),
                signature: toText(cred.response.signature),
                userHandle: cred.response.userHandle ? toText(cred.response.userHandle) : null
            },
            clientExtensionResults: cred.getClientExtensionResults()
        });
    };
})();
