// Live camera player (LiveCameraPlayer.razor.cs): plays the MPEG-TS chunks that /stream-ws/{sensorId}
// sends (BridgeFrontend.HandleViewerWebSocket) in the video element with mpegts.js, and reports its
// state to OnPlayerState: connecting, live, reconnecting, nosignal or unsupported.
(function () {
    var players = {};
    // No picture this long reads as no signal; a lost stream is retried after RetryMs.
    var NoSignalMs = 10000;
    var RetryMs = 3000;

    function report(p, state) {
        if (p.state === state) return;
        p.state = state;
        p.dotnet.invokeMethodAsync('OnPlayerState', state).catch(function () { });
    }

    function stop(p) {
        clearTimeout(p.retry);
        if (p.player) {
            p.player.destroy();
            p.player = null;
        }
    }

    function connect(p) {
        stop(p);
        var player = mpegts.createPlayer({ type: 'mpegts', isLive: true, hasAudio: false, url: p.url },
            { enableStashBuffer: false, liveBufferLatencyChasing: true });
        p.player = player;
        player.attachMediaElement(p.video);
        player.on(mpegts.Events.ERROR, function () { lost(p, player); });
        player.on(mpegts.Events.LOADING_COMPLETE, function () { lost(p, player); });
        player.load();
        var started = player.play();
        if (started && started.catch) started.catch(function () { });
        watch(p);
    }

    // No picture for NoSignalMs reads as no signal. The timer runs on across retries, so a socket that
    // keeps failing still ends there; a picture that stopped gets a fresh player, which starts at the
    // camera's next keyframe once it sends again.
    function watch(p) {
        if (p.noSignal) return;
        p.noSignal = setTimeout(function () {
            p.noSignal = null;
            var wasLive = p.state === 'live';
            report(p, 'nosignal');
            if (wasLive) connect(p);
        }, NoSignalMs);
    }

    // The socket closed or the stream broke: connect again a little later.
    function lost(p, player) {
        if (p.player !== player || p.lost === player) return;
        // The broken player is destroyed by the next connect, outside its own event.
        p.lost = player;
        if (p.state === 'live') report(p, 'reconnecting');
        p.retry = setTimeout(function () { connect(p); }, RetryMs);
    }

    window.edgeCamInit = function (videoId, path, dotnet) {
        var video = document.getElementById(videoId);
        window.edgeCamDestroy(videoId);
        var p = { video: video, dotnet: dotnet, state: 'connecting' };
        if (!video || !window.mpegts || !mpegts.getFeatureList().mseLivePlayback) {
            report(p, 'unsupported');
            return;
        }
        var url = new URL(path, location.href);
        url.protocol = url.protocol === 'https:' ? 'wss:' : 'ws:';
        p.url = url.href;
        players[videoId] = p;
        // The muted attribute Blazor sets does not set the property, and Chromium refuses play() with sound.
        video.muted = true;
        video.addEventListener('playing', function () {
            clearTimeout(p.noSignal);
            p.noSignal = null;
            report(p, 'live');
        });
        video.addEventListener('waiting', function () { watch(p); });
        connect(p);
    };

    window.edgeCamDestroy = function (videoId) {
        var p = players[videoId];
        if (!p) return;
        delete players[videoId];
        clearTimeout(p.noSignal);
        stop(p);
    };
})();
