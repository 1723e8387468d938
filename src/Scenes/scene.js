// The scene every Scenes/ID/scene.html loads: a sky lit by the hour, a blank placeholder where the
// wonder's art goes, and music. The page reads its settings from its own URL, and the program changes
// them live through window.WallpaperScene.
(function () {
    var q = new URLSearchParams(location.search);
    function num(key, fallback) { var v = parseFloat(q.get(key)); return isNaN(v) ? fallback : v; }
    var live = (q.get('mode') || 'live') === 'live';   // any other mode draws one still frame
    var fps = num('fps', 30), speed = num('speed', 1), hour = num('hour', -1), vol = num('vol', 0.35);
    var audio = q.get('audio') === '1';
    var paused = false, timer = null, t = 0;

    var canvas = document.createElement('canvas');
    canvas.style.cssText = 'position:fixed;left:0;top:0;width:100%;height:100%';
    document.body.style.margin = '0';
    document.body.appendChild(canvas);
    var g = canvas.getContext('2d');

    // Sky colours (top, horizon) at each hour; the ones between are blended.
    var SKY = [
        [0, '#050a1e', '#101a38'], [5, '#0b1433', '#2a2d55'], [6.2, '#3b4a8a', '#f0a070'],
        [8, '#4d8fd6', '#bfe0f5'], [12.5, '#2f7fe0', '#a8d8ff'], [16, '#3f86d8', '#c8e2f2'],
        [17.3, '#4a6fb0', '#ffc070'], [18.9, '#2a2f6b', '#e0705a'], [20.5, '#0c1436', '#2b2450'], [24, '#050a1e', '#101a38']
    ];

    function clockHour() {
        if (hour >= 0) return hour;
        var d = new Date();
        return d.getHours() + d.getMinutes() / 60;
    }

    function mix(a, b, k) {
        var x = parseInt(a.slice(1), 16), y = parseInt(b.slice(1), 16), out = 0;
        for (var s = 0; s <= 16; s += 8)
            out |= Math.round(((x >> s) & 255) * (1 - k) + ((y >> s) & 255) * k) << s;
        return '#' + (out | 0x1000000).toString(16).slice(1);
    }

    function skyAt(h) {
        for (var i = 1; i < SKY.length && SKY[i][0] < h; i++);
        var a = SKY[i - 1], b = SKY[Math.min(i, SKY.length - 1)], k = b[0] > a[0] ? (h - a[0]) / (b[0] - a[0]) : 0;
        return [mix(a[1], b[1], k), mix(a[2], b[2], k)];
    }

    function draw() {
        var w = canvas.width = innerWidth, h = canvas.height = innerHeight, hr = clockHour(), sky = skyAt(hr);
        var grad = g.createLinearGradient(0, 0, 0, h);
        grad.addColorStop(0, sky[0]);
        grad.addColorStop(1, sky[1]);
        g.fillStyle = grad;
        g.fillRect(0, 0, w, h);

        // The sun by day and the moon with stars by night, crossing the sky with the hours.
        var day = hr >= 6 && hr < 19.5, arc = day ? (hr - 6) / 13.5 : ((hr + 4.5) % 24) / 10.5;
        if (!day) {
            g.fillStyle = '#ffffff';
            for (var s = 0; s < 80; s++)
                g.fillRect((s * 7919) % w, (s * 104729) % (h * 0.6), 1.5, 1.5 * (0.5 + 0.5 * Math.sin(t + s)));
        }
        g.fillStyle = day ? '#fff3b0' : '#e8ecf5';
        g.beginPath();
        g.arc(w * (0.1 + 0.8 * arc), h * (0.7 - 0.55 * Math.sin(Math.PI * arc)), day ? 40 : 28, 0, 2 * Math.PI);
        g.fill();

        // Clouds drifting, so that the motion shows the frames.
        g.fillStyle = day ? 'rgba(255,255,255,0.6)' : 'rgba(180,190,220,0.15)';
        for (var c = 0; c < 4; c++) {
            var cx = ((t * 20 * (c + 1)) + c * w / 4) % (w + 300) - 150;
            g.beginPath();
            g.ellipse(cx, h * (0.12 + 0.08 * c), 120, 28, 0, 0, 2 * Math.PI);
            g.fill();
        }

        // No art for the wonder itself: a blank placeholder with its name.
        g.fillStyle = day ? 'rgba(255,255,255,0.85)' : 'rgba(40,44,70,0.9)';
        g.fillRect(w * 0.3, h * 0.45, w * 0.4, h * 0.4);
        g.fillStyle = day ? '#333333' : '#cccccc';
        g.font = Math.round(h / 20) + 'px sans-serif';
        g.textAlign = 'center';
        g.fillText(document.title, w / 2, h * 0.66);
    }

    function frame() {
        if (paused) return;
        t += speed / fps;
        draw();
    }

    function start() {
        clearInterval(timer);
        timer = live ? setInterval(frame, 1000 / fps) : null;
    }

    // Music: soft notes that audioTick() schedules about a second ahead, through one gain at vol.
    var ctx = null, gain = null, next = 0, step = 0;
    var NOTES = [0, 2, 4, 7, 9, 12, 9, 7];   // a pentatonic walk, in semitones above A3
    if (audio) {
        ctx = new AudioContext();
        gain = ctx.createGain();
        gain.gain.value = vol;
        gain.connect(ctx.destination);
    }

    function audioTick() {
        if (!ctx || ctx.state === 'suspended') return;
        next = Math.max(next, ctx.currentTime + 0.05);
        while (next < ctx.currentTime + 1) {
            var osc = ctx.createOscillator(), env = ctx.createGain(), len = 0.5 / speed;
            osc.frequency.value = 220 * Math.pow(2, NOTES[step++ % NOTES.length] / 12);
            env.gain.setValueAtTime(0, next);
            env.gain.linearRampToValueAtTime(0.3, next + 0.05);
            env.gain.exponentialRampToValueAtTime(0.001, next + len);
            osc.connect(env);
            env.connect(gain);
            osc.start(next);
            osc.stop(next + len);
            next += len;
        }
    }

    window.WallpaperScene = {
        setPaused: function (p) { paused = !!p; },
        setAudioPaused: function (p) { if (ctx) { if (p) ctx.suspend(); else ctx.resume(); } },
        setHour: function (h) { hour = h; },
        setFPS: function (n) { fps = n; start(); },
        setVolume: function (v) { vol = v; if (gain) gain.gain.setValueAtTime(v, ctx.currentTime); },
        audioTick: audioTick
    };

    draw();
    start();
})();
