/*
 * Holds every interface string in Korean and English and returns the one for the current language.
 * A static table built once maps each key to a two-element array, Korean first and English second.
 * T picks an element by the language flag that SetLang sets, and F runs the picked text through
 * string.Format for keys with placeholders. Korean is the default until SetLang is called, and
 * lookups read the flag on every call, so the language can change at any time.
 */
using System;
using System.Collections.Generic;

namespace AudioLab
{
    public static class Loc
    {
        /// <summary>
        /// Only ever holds "ko" or "en": the initializer and SetLang write no other value, so
        /// IsKorean being false means English.
        /// </summary>
        private static string _lang = "ko";

        public static string Lang
        {
            get { return _lang; }
        }

        public static bool IsKorean
        {
            get { return _lang == "ko"; }
        }

        /// <summary>
        /// Any value starting with "en", in any case, selects English; everything else falls back
        /// to Korean, including null and empty text. For example "EN-us" gives "en", while "ja" or
        /// null give "ko".
        /// </summary>
        public static void SetLang(string lang)
        {
            _lang = (lang != null && lang.ToLowerInvariant().StartsWith("en")) ? "en" : "ko";
        }

        /// <summary>
        /// Unknown keys come back unchanged, so a missing entry shows the key text itself in the
        /// interface instead of throwing. Index 0 is the Korean text and index 1 the English text,
        /// in the order Add stores them.
        /// </summary>
        public static string T(string key)
        {
            string[] pair;
            if (Map.TryGetValue(key, out pair))
            {
                return IsKorean ? pair[0] : pair[1];
            }
            return key;
        }

        /// <summary>
        /// The translated text becomes the format string, so placeholders must exist in both
        /// languages. For example F("mixer.count", 3) yields "3 sessions" in English. If the key is
        /// missing, the key itself is used as the format.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            return string.Format(T(key), args);
        }

        /// <summary>
        /// Indexer assignment means a repeated key replaces the earlier pair rather than throwing,
        /// so the last Add for a key wins.
        /// </summary>
        private static void Add(Dictionary<string, string[]> m, string key, string ko, string en)
        {
            m[key] = new string[] { ko, en };
        }

        /// <summary>
        /// Called once, from the Map initializer; the prefix of each key groups its strings by
        /// screen area.
        /// </summary>
        private static Dictionary<string, string[]> Build()
        {
            Dictionary<string, string[]> m = new Dictionary<string, string[]>();

            Add(m, "app.name", "AudioLab", "AudioLab");
            Add(m, "app.tagline", "오디오 · 마이크 제어", "Audio & microphone control");

            Add(m, "nav.dashboard", "대시보드", "Dashboard");
            Add(m, "nav.monitor", "모니터", "Monitor");
            Add(m, "nav.mixer", "믹서", "Mixer");
            Add(m, "nav.presets", "프리셋", "Presets");
            Add(m, "nav.settings", "설정", "Settings");

            Add(m, "mixer.title", "앱 볼륨 믹서", "APP MIXER");
            Add(m, "mixer.sub", "앱별로 볼륨과 음소거를 따로 조절합니다", "Control volume and mute per application");
            Add(m, "mixer.empty", "재생 중인 앱이 없습니다", "No applications are playing audio");
            Add(m, "mixer.systemSounds", "시스템 소리", "System sounds");
            Add(m, "mixer.unknown", "알 수 없는 앱", "Unknown app");
            Add(m, "mixer.refresh", "세션 새로고침", "Refresh sessions");
            Add(m, "mixer.active", "재생 중", "Playing");
            Add(m, "mixer.idle", "대기", "Idle");
            // {0} is filled by F with the session count.
            Add(m, "mixer.count", "{0}개 세션", "{0} sessions");

            Add(m, "dsp.title", "이퀄라이저 · 게이트", "EQUALIZER & GATE");
            Add(m, "dsp.sub", "모니터 신호에만 적용됩니다", "Applies to the monitor path only");
            Add(m, "dsp.eq", "3밴드 EQ", "3-band EQ");
            Add(m, "dsp.low", "저음", "Low");
            Add(m, "dsp.mid", "중음", "Mid");
            Add(m, "dsp.high", "고음", "High");
            Add(m, "dsp.gate", "노이즈 게이트", "Noise gate");
            Add(m, "dsp.threshold", "임계값", "Threshold");
            Add(m, "dsp.bypass", "바이패스", "Bypass");

            Add(m, "out.title", "출력", "OUTPUT");
            Add(m, "in.title", "입력", "INPUT");
            Add(m, "out.sub", "재생 장치", "Playback device");
            Add(m, "in.sub", "녹음 장치", "Recording device");

            Add(m, "common.volume", "볼륨", "Volume");
            Add(m, "common.mute", "음소거", "Mute");
            Add(m, "common.unmute", "음소거 해제", "Unmute");
            Add(m, "common.default", "기본 장치", "Default");
            Add(m, "common.setDefault", "기본 장치로 설정", "Set as default");
            Add(m, "common.close", "닫기", "Close");
            Add(m, "common.none", "장치 없음", "No device");
            Add(m, "common.on", "켜짐", "ON");
            Add(m, "common.off", "꺼짐", "OFF");
            Add(m, "common.save", "저장", "Save");
            Add(m, "common.apply", "적용", "Apply");
            Add(m, "common.delete", "삭제", "Delete");
            Add(m, "common.enabled", "사용", "Enabled");
            Add(m, "common.disabled", "사용 안 함", "Disabled");
            Add(m, "common.connected", "연결됨", "Connected");
            Add(m, "common.disconnected", "연결 안 됨", "Disconnected");

            // The same text in both slots leaves this heading identical in either language.
            Add(m, "monitor.title", "MIC MONITOR", "MIC MONITOR");
            Add(m, "monitor.sub", "마이크 소리를 헤드폰으로 직접 듣습니다", "Hear your microphone directly in your headphones");
            Add(m, "monitor.toggle", "마이크 모니터", "MIC MONITOR");
            Add(m, "monitor.gain", "게인", "GAIN");
            Add(m, "monitor.latency", "지연", "Latency");
            Add(m, "monitor.buffer", "버퍼", "Buffer");
            Add(m, "monitor.routing", "라우팅", "Routing");
            Add(m, "monitor.inLevel", "MIC IN", "MIC IN");
            Add(m, "monitor.outLevel", "HEADPHONES OUT", "HEADPHONES OUT");
            Add(m, "monitor.output", "출력 장치", "Output device");
            Add(m, "monitor.warn", "스피커로 모니터하면 하울링이 생길 수 있습니다. 헤드폰을 사용하세요.", "Use headphones — monitoring through speakers can cause feedback.");
            Add(m, "monitor.warnShort", "헤드폰 사용 권장", "Use headphones");
            Add(m, "monitor.idle", "모니터가 꺼져 있습니다", "Monitoring is off");
            Add(m, "monitor.starting", "모니터 시작 중…", "Starting monitor…");
            Add(m, "monitor.running", "모니터 동작 중", "Monitoring live");
            Add(m, "monitor.failed", "모니터를 시작할 수 없습니다", "Could not start monitoring");

            Add(m, "boost.title", "마이크 부스트", "MIC BOOST");
            Add(m, "boost.unsupported", "이 드라이버는 부스트 노드를 노출하지 않습니다. Windows 사운드 설정에서 확인하세요.", "This driver exposes no boost node. Check Windows sound settings.");

            Add(m, "settings.title", "설정", "Settings");
            Add(m, "settings.appearance", "모양", "Appearance");
            Add(m, "settings.theme", "테마", "Theme");
            Add(m, "settings.theme.dark", "다크", "Dark");
            Add(m, "settings.theme.light", "라이트", "Light");
            Add(m, "settings.language", "언어", "Language");
            Add(m, "settings.behavior", "동작", "Behavior");
            Add(m, "settings.autostart", "Windows 시작 시 자동 실행", "Start with Windows");
            Add(m, "settings.minimized", "시작 시 트레이로 최소화", "Start minimized to tray");
            Add(m, "settings.tray", "닫을 때 트레이로 최소화", "Close to tray");
            Add(m, "settings.hotkeys", "전역 단축키", "Global hotkeys");
            Add(m, "settings.hotkey.monitor", "모니터 켜기/끄기", "Toggle monitor");
            Add(m, "settings.hotkey.volup", "출력 볼륨 +5%", "Output volume +5%");
            Add(m, "settings.hotkey.voldown", "출력 볼륨 -5%", "Output volume -5%");
            Add(m, "settings.about", "정보", "About");
            Add(m, "settings.version", "버전", "Version");
            Add(m, "settings.engine", "오디오 엔진", "Audio engine");
            Add(m, "settings.engine.wasapi", "WASAPI 공유 모드 · 이벤트 구동", "WASAPI shared mode, event driven");
            Add(m, "settings.log", "로그 폴더 열기", "Open log folder");
            Add(m, "settings.quit", "앱 종료", "Quit app");
            Add(m, "settings.quitHint", "트레이에 남아 있어도 이 버튼으로 완전히 종료합니다", "Fully exits, even when running in the tray");
            // The example shows the plus-separated modifier-and-key form that Native.ParseHotkey
            // accepts.
            Add(m, "settings.hotkeyHint", "형식: Ctrl+Alt+M", "Format: Ctrl+Alt+M");

            Add(m, "presets.title", "프리셋", "Presets");
            Add(m, "presets.sub", "장치별 볼륨 구성을 저장하고 한 번에 복원합니다", "Save device volume sets and restore them instantly");
            Add(m, "presets.name", "프리셋 이름", "Preset name");
            Add(m, "presets.saveCurrent", "현재 상태 저장", "Save current state");
            Add(m, "presets.empty", "저장된 프리셋이 없습니다", "No presets yet");
            Add(m, "presets.applied", "적용됨", "Applied");

            Add(m, "status.ready", "정상", "Ready");
            Add(m, "status.nodevice", "장치를 찾을 수 없음", "No device found");

            Add(m, "tray.show", "AudioLab 열기", "Open AudioLab");
            Add(m, "tray.monitor", "마이크 모니터", "Mic monitor");
            Add(m, "tray.exit", "종료", "Exit");
            Add(m, "status.trayRunning", "트레이에서 계속 실행 중입니다. 종료하려면 트레이 아이콘을 우클릭하세요.", "Still running in the tray. Right-click the tray icon to exit.");

            Add(m, "unit.db", "dB", "dB");
            Add(m, "unit.ms", "ms", "ms");
            Add(m, "unit.percent", "%", "%");

            return m;
        }

        /// <summary>
        /// Static initializers run in text order, so _lang is already set when Build runs, although
        /// Build never reads it. Keys use the default string comparer, so lookups are
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string[]> Map = Build();
    }
}
