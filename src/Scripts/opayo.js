/* Opayo drop-in card form: loads the drop-in, asks the shop for a merchant session key,
   tokenises the card when the enclosing form is submitted and fills the hidden fields. */
(function () {
    'use strict';

    function browserData() {
        return {
            javaEnabled: typeof navigator.javaEnabled === 'function' ? navigator.javaEnabled() : false,
            screenColorDepth: window.screen.colorDepth,
            screenHeight: window.screen.height,
            screenWidth: window.screen.width,
            timezoneOffset: new Date().getTimezoneOffset(),
            language: navigator.language || ''
        };
    }

    function mount(configElement) {
        if (configElement.getAttribute('data-opayo-mounted'))
            return;
        configElement.setAttribute('data-opayo-mounted', '1');

        var config = JSON.parse(configElement.textContent);
        var messages = config.messages || {};
        var root = configElement.closest('[data-opayo-drop-in]');
        var form = root.closest('form');
        var container = root.querySelector('[data-opayo-container]');
        var messageElement = root.querySelector('[data-opayo-message]');
        var checkout = null;
        var answer = null;
        var busy = false;
        var done = false;
        var submitter = null;

        function show(text) {
            messageElement.textContent = text || '';
        }

        function fill(name, value) {
            root.querySelectorAll('[data-opayo-field="' + name + '"]').forEach(function (input) {
                input.value = value;
            });
        }

        // calls back once: with the answer, or with nothing after watchdogMs
        function watched(callback) {
            var finished = false;
            var timer = setTimeout(function () {
                if (finished)
                    return;
                finished = true;
                callback(null, true);
            }, config.watchdogMs);
            return function (result) {
                if (finished)
                    return;
                finished = true;
                clearTimeout(timer);
                callback(result, false);
            };
        }

        function loadScript(callback) {
            if (typeof window.sagepayCheckout === 'function')
                return callback(true);
            var script = document.createElement('script');
            script.src = config.scriptUrl;
            if (config.scriptIntegrity) {
                script.integrity = config.scriptIntegrity;
                script.crossOrigin = 'anonymous';
            }
            script.onload = function () { callback(typeof window.sagepayCheckout === 'function'); };
            script.onerror = function () { callback(false); };
            document.head.appendChild(script);
        }

        function requestSessionKey(callback) {
            var body = new URLSearchParams();
            var token = (form && form.querySelector('input[name="__RequestVerificationToken"]'))
                || document.querySelector('input[name="__RequestVerificationToken"]');
            if (token)
                body.append('__RequestVerificationToken', token.value);
            if (config.orderGuid)
                body.append('orderGuid', config.orderGuid);

            fetch(config.sessionKeyUrl, {
                method: 'POST',
                credentials: 'same-origin',
                headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
                body: body.toString()
            })
                .then(function (response) { return response.json(); })
                .then(callback)
                .catch(function () { callback({ success: false }); });
        }

        function resubmit() {
            if (typeof form.requestSubmit === 'function') {
                form.requestSubmit(submitter || undefined);
                return;
            }
            if (submitter && submitter.name) {
                var input = document.createElement('input');
                input.type = 'hidden';
                input.name = submitter.name;
                input.value = submitter.value;
                form.appendChild(input);
            }
            form.submit();
        }

        function onTokenise(result, timedOut) {
            busy = false;
            if (timedOut) {
                show(messages.general + ' ' + messages.reload);
                return;
            }
            if (!result || !result.success || !result.cardIdentifier) {
                show(messages.cardInvalid);
                return;
            }
            fill('cardIdentifier', result.cardIdentifier);
            fill('browserData', JSON.stringify(browserData()));
            done = true;
            show(messages.processing);
            resubmit();
        }

        show(messages.loading);

        var started = watched(function (result, timedOut) {
            if (timedOut)
                show(messages.fallback + ' ' + messages.reload);
            else if (!result.success)
                show(result.message || messages.sessionKey);
        });

        loadScript(function (loaded) {
            if (!loaded) {
                started({ success: false, message: messages.fallback });
                return;
            }
            requestSessionKey(function (data) {
                if (!data || !data.success || !data.merchantSessionKey) {
                    started({ success: false, message: data && data.message });
                    return;
                }
                fill('merchantSessionKey', data.merchantSessionKey);
                checkout = window.sagepayCheckout({
                    merchantSessionKey: data.merchantSessionKey,
                    containerSelector: '#' + container.id,
                    onTokenise: function (result) {
                        if (answer)
                            answer(result);
                    }
                });
                checkout.form();
                var marker = root.querySelector('[data-opayo-marker]');
                if (marker)
                    marker.value = marker.getAttribute('data-opayo-marker');
                show('');
                started({ success: true });
            });
        });

        if (!form)
            return;

        form.addEventListener('submit', function (event) {
            if (done)
                return;
            event.preventDefault();
            if (busy)
                return;
            if (!checkout) {
                show(messages.fallback + ' ' + messages.reload);
                return;
            }
            busy = true;
            submitter = event.submitter;
            show(messages.processing);
            answer = watched(onTokenise);
            checkout.tokenise();
        });
    }

    function mountAll() {
        document.querySelectorAll('script[data-opayo-config]').forEach(mount);
    }

    if (document.readyState === 'loading')
        document.addEventListener('DOMContentLoaded', mountAll);
    else
        mountAll();
})();
