// Page-side client of the realtime hub: one SignalR connection per page, multiplexing channel
// subscriptions. The hub path is the server's RealtimeOptions.Path ("/realtime" unless a
// <meta name="zenvavel-realtime-path"> names another).
(function () {
    "use strict";
    if (window.zenvavelRealtime || !window.signalR) {
        return;
    }

    var meta = document.querySelector('meta[name="zenvavel-realtime-path"]');
    var connection = new signalR.HubConnectionBuilder()
        .withUrl(meta && meta.content ? meta.content : "/realtime")
        .withAutomaticReconnect()
        .build();
    var handlers = new Map();
    var started = null;

    connection.on("zenvavel.event", function (envelope) {
        (handlers.get(envelope.channel) || []).forEach(function (handler) {
            handler(envelope);
        });
    });

    // After a reconnect the server has forgotten the connection's groups, so every channel is joined again.
    connection.onreconnected(function () {
        handlers.forEach(function (_, channel) {
            connection.invoke("Subscribe", channel);
        });
    });

    function start() {
        started = started || connection.start();
        return started;
    }

    window.zenvavelRealtime = {
        // Resolves to true when the server accepted the subscription.
        subscribe: function (channel, handler) {
            var list = handlers.get(channel) || [];
            list.push(handler);
            handlers.set(channel, list);
            return start().then(function () {
                return connection.invoke("Subscribe", channel);
            });
        },
        unsubscribe: function (channel) {
            handlers.delete(channel);
            return start().then(function () {
                return connection.invoke("Unsubscribe", channel);
            });
        }
    };
})();
