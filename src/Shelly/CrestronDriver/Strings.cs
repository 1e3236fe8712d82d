/*
 * Supplies every text the tiles show, in Portuguese or English, from two shared instances that
 * differ only in one flag. Fixed words come from T, which picks one of two literals. Labels come
 * from a table whose entries hold the Portuguese text first and the English second. The line
 * builders turn device and component state into display text with invariant number formats, so the
 * decimal point is always ".".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvvoNia.Shelly.Core;

namespace EvvoNia.Shelly.CrestronDriver
{
    /// <summary>
    /// The texts the tiles show, in Portuguese ("pt", the default) and English ("en").
    /// </summary>
    internal sealed class Strings
    {
        public static readonly Strings Portuguese = new Strings(false);
        public static readonly Strings English = new Strings(true);

        /// <summary>Label properties that the UI definitions show, in both languages (pt, en).</summary>
        private static readonly Dictionary<string, string[]> Labels = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "labelStatus", new[] { "Estado", "Status" } },
            { "labelInputs", new[] { "Entradas", "Inputs" } },
            { "labelSensors", new[] { "Sensores", "Sensors" } },
            { "labelReboot", new[] { "Reiniciar", "Reboot" } },
            { "labelLevel", new[] { "Nível", "Level" } },
            { "labelWhite", new[] { "Branco", "White" } },
            { "labelColor", new[] { "Cor", "Color" } },
            { "labelPosition", new[] { "Posição", "Position" } },
            { "labelOpen", new[] { "Abrir", "Open" } },
            { "labelClose", new[] { "Fechar", "Close" } },
            { "labelStop", new[] { "Parar", "Stop" } },
            { "labelOn", new[] { "Ligar", "On" } },
            { "labelOff", new[] { "Desligar", "Off" } },
        };

        private readonly bool _en;

        private Strings(bool english)
        {
            _en = english;
        }

        /// <summary>"en" gives English; any other language Portuguese.</summary>
        public static Strings For(string language)
        {
            // The match is exact and case-sensitive, so "EN", "en-US" and null all give
            // Portuguese, unlike LicenseMessages.For, which tests for an "en" prefix ignoring
            // case.
            return language == "en" ? English : Portuguese;
        }

        public string Language => _en ? "en" : "pt";

        /// <summary>
        /// Callers can enumerate these ids to publish the label properties, and each one is a valid
        /// argument to Label.
        /// </summary>
        public static IEnumerable<string> LabelIds => Labels.Keys;

        /// <summary>
        /// An id that is not in Labels makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public string Label(string id) => Labels[id][_en ? 1 : 0];

        private string T(string pt, string en) => _en ? en : pt;

        public string Rebooting => T("Reiniciando...", "Rebooting...");
        public string Online => T("Online", "Online");
        public string Offline => T("Offline", "Offline");
        public string NoInputs => T("Sem entradas", "No inputs");
        public string On => T("Ligado", "On");
        public string Off => T("Desligado", "Off");

        /// <summary>
        /// The value is rounded to no decimals, so 42.6 gives "43%" and 7 gives "7%".
        /// </summary>
        public string Percent(double level) => level.ToString("0", CultureInfo.InvariantCulture) + "%";

        /// <summary>Connection line: online with push or polling and the signal, or offline with the error.</summary>
        public string DeviceStatus(ShellyDevice d)
        {
            if (!d.Online)
                return d.Error.Length > 0 ? Offline + " (" + d.Error + ")" : Offline;
            string text = Online + " - " + (d.Push ? "WebSocket" : T("consulta periódica", "polling"));
            // An online device with push and RSSI -61 reads "Online - WebSocket - Wi-Fi -61 dBm".
            // Without push the middle part is "polling", or "consulta periódica" in Portuguese.
            return d.Rssi.HasValue ? text + " - Wi-Fi " + d.Rssi.Value.ToString(CultureInfo.InvariantCulture) + " dBm" : text;
        }

        /// <summary>Identity line: model, app, firmware, address and MAC.</summary>
        public string DeviceInfo(ShellyDevice d)
        {
            // Null or empty parts are dropped, so no doubled separators appear when, for example,
            // the address is unknown.
            return string.Join(" - ", new[] { d.Model, d.App, d.Firmware, d.Ip, d.Mac }.Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>One input: the last button event, or the switch input's state.</summary>
        public string InputState(ShellyComponent c, string lastEvent)
        {
            string name = T("Entrada ", "Input ") + (c.Id + 1).ToString(CultureInfo.InvariantCulture) + ": ";
            // Button inputs show the last event passed in, or "-" before any. Other inputs show
            // their state: true as closed, false as open and null as "-". Input 0 is labelled
            // "Input 1".
            if (c.InputType == "button") return name + (lastEvent ?? "-");
            if (c.InputState == null) return name + "-";
            return name + (c.InputState == true ? T("fechada", "closed") : T("aberta", "open"));
        }

        /// <summary>Temperature and humidity readings, side by side.</summary>
        public string Sensors(IEnumerable<ShellyComponent> sensors)
        {
            // Any component that is not a temperature one is read as humidity. Temperature keeps
            // one decimal and humidity none, so 21.46 and 55.2 give "21.5 °C  55 %RH".
            return string.Join("  ", sensors.Select(c => c.Kind == ComponentKind.Temperature
                ? (c.TemperatureC.HasValue ? c.TemperatureC.Value.ToString("0.0", CultureInfo.InvariantCulture) + " °C" : "- °C")
                : (c.Humidity.HasValue ? c.Humidity.Value.ToString("0", CultureInfo.InvariantCulture) + " %RH" : "- %RH")));
        }

        /// <summary>Cover state with its position when known.</summary>
        public string CoverState(ShellyComponent c)
        {
            string state;
            switch (c.CoverState)
            {
                case "open": state = T("Aberta", "Open"); break;
                case "closed": state = T("Fechada", "Closed"); break;
                case "opening": state = T("Abrindo", "Opening"); break;
                case "closing": state = T("Fechando", "Closing"); break;
                case "stopped": state = T("Parada", "Stopped"); break;
                default: state = c.CoverState; break;
            }
            // Known states are translated and others are shown as received. Trim drops the leading
            // space when the state is null or empty, so position 50 then gives "50%". A null state
            // with no position returns null.
            return c.Position.HasValue ? (state + " " + Percent(c.Position.Value)).Trim() : state;
        }
    }
}
