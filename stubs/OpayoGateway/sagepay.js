/* Stand-in of Opayo's drop-in checkout script (sagepay.js), written from the plugin's calls in Scripts/opayo.js.
 * API (only what opayo.js calls):
 *   var checkout = window.sagepayCheckout({ merchantSessionKey, containerSelector, onTokenise });
 *   checkout.form()     renders the card fields (cardholder name, card number, expiry MMYY, security code) into
 *                       the container; the inputs have no name, so the shop's own form never posts card data.
 *   checkout.tokenise() POSTs them to <this script's origin>/api/v1/card-identifiers with
 *                       Authorization: Bearer <merchantSessionKey> and calls onTokenise with
 *                       { success: true, cardIdentifier } or { success: false, errors: [{ code, message, property }] }.
 */
(function () {
    var origin = new URL(document.currentScript.src).origin;
    var fields = [["cardholderName", "Cardholder name", "cc-name"], ["cardNumber", "Card number", "cc-number"],
        ["expiryDate", "Expiry date (MMYY)", "cc-exp"], ["securityCode", "Security code", "cc-csc"]];

    window.sagepayCheckout = function (options) {
        var inputs = {};
        return {
            form: function () {
                var box = document.querySelector(options.containerSelector);
                box.innerHTML = "";
                fields.forEach(function (f) {
                    var label = document.createElement("label"), input = document.createElement("input");
                    label.textContent = f[1] + " ";
                    input.autocomplete = f[2];
                    input.setAttribute("data-sagepay", f[0]);
                    label.appendChild(input);
                    box.appendChild(label);
                    inputs[f[0]] = input;
                });
            },
            tokenise: function () {
                var details = {};
                fields.forEach(function (f) {
                    var value = inputs[f[0]] ? inputs[f[0]].value : "";
                    details[f[0]] = f[0] === "cardholderName" ? value.trim() : value.replace(/\s/g, "");
                });
                fetch(origin + "/api/v1/card-identifiers", {
                    method: "POST",
                    headers: { "Authorization": "Bearer " + options.merchantSessionKey, "Content-Type": "application/json" },
                    body: JSON.stringify({ cardDetails: details })
                }).then(function (r) {
                    return r.json().then(function (b) {
                        options.onTokenise(r.ok ? { success: true, cardIdentifier: b.cardIdentifier } : {
                            success: false,
                            errors: (b.errors || [b]).map(function (x) { return { code: x.code, message: x.description, property: x.property }; })
                        });
                    });
                }).catch(function (x) {
                    options.onTokenise({ success: false, errors: [{ code: "network", message: String(x) }] });
                });
            }
        };
    };
})();
