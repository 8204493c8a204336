/*
 * Carries the state behind the dispatched methods: stored parameters, open device sessions, the
 * locale flag and the last error. Every operation ends in Ok or Fail, which clear or set the last
 * error code and text and return the boolean the host sees, so GetLastError reports the most
 * recent call. Connect merges the connection XML with stored parameters into a session keyed by a
 * new id. Upload, Download and Clear look up that session and open a fresh RevizorClient with its
 * settings for each call. Parameter changes made after Connect therefore do not affect that
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Revizor.Tsd
{
    internal sealed class DriverHost
    {
        private sealed class Session
        {
            /// <summary>
            /// The settings are captured once at Connect and never refreshed.
            /// </summary>
            public ConnectionSettings Settings;
        }

        private readonly object _sync = new object();
        /// <summary>
        /// Session ids are compared ordinally, and every access goes through _sync.
        /// </summary>
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        private string _lastError = "";
        /// <summary>
        /// Russian captions are used until a locale hint says otherwise.
        /// </summary>
        private bool _russian = true;
        /// <summary>
        /// Parameter names are case-insensitive, so "apiurl" and "ApiUrl" share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal bool SetParameter(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
                return Fail(1012, "Parameter name is empty");
            // A null value is stored as empty, and only the name is logged.
            _params[name] = value ?? "";
            DriverLog.Write("SetParameter " + name);
            return Ok();
        }

        internal bool GetParameter(string name, out string value)
        {
            value = "";
            if (string.IsNullOrEmpty(name))
                return Fail(1012, "Parameter name is empty");
            // A stored value wins. Otherwise the known names fall back to the FromXml defaults, so
            // TimeoutSec gives "30", and unknown names give an empty string that still counts as
            // success.
            if (_params.TryGetValue(name, out value) && value != null)
                return Ok();
            ConnectionSettings cfg = ConnectionSettings.FromXml("");
            if (string.Equals(name, "ApiUrl", StringComparison.OrdinalIgnoreCase)) value = cfg.ApiUrl ?? "";
            else if (string.Equals(name, "ApiToken", StringComparison.OrdinalIgnoreCase)) value = cfg.ApiToken ?? "";
            else if (string.Equals(name, "WarehouseId", StringComparison.OrdinalIgnoreCase)) value = cfg.WarehouseId ?? "";
            else if (string.Equals(name, "TimeoutSec", StringComparison.OrdinalIgnoreCase)) value = cfg.TimeoutSec.ToString(CultureInfo.InvariantCulture);
            else value = "";
            return Ok();
        }

        internal bool SetDriverParameters(string xml)
        {
            // Overwrites all four parameters, using defaults for any the XML leaves out, so it
            // replaces earlier SetParameter values. For example, XML without a token stores an
            // empty ApiToken.
            ConnectionSettings cfg = ConnectionSettings.FromXml(xml);
            _params["ApiUrl"] = cfg.ApiUrl ?? "";
            _params["ApiToken"] = cfg.ApiToken ?? "";
            _params["WarehouseId"] = cfg.WarehouseId ?? "";
            _params["TimeoutSec"] = cfg.TimeoutSec.ToString(CultureInfo.InvariantCulture);
            DriverLog.Write("SetDriverParameters");
            return Ok();
        }

        internal bool Russian { get { return _russian; } }

        internal void SetLocaleHint(string loc)
        {
            if (string.IsNullOrEmpty(loc))
                return;
            // Any locale starting with "ru" selects Russian and every other non-empty value
            // selects English, while an empty value keeps the current choice.
            _russian = loc.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        }

        internal void ClearError()
        {
            _lastError = "";
            _lastCode = 0;
        }

        /// <summary>
        /// Paired with _lastError: Fail sets both, and ClearError resets them to zero and empty.
        /// </summary>
        private int _lastCode;

        internal int LastErrorCode { get { return _lastCode; } }
        internal string LastErrorText { get { return _lastError; } }

        internal bool Fail(int code, string text)
        {
            _lastCode = code;
            _lastError = text ?? "";
            DriverLog.Write("ERR " + code + " " + _lastError);
            return false;
        }

        internal bool Ok()
        {
            ClearError();
            return true;
        }

        internal bool EquipmentTest(string connectionXml, out string description, out string demo)
        {
            demo = "";
            description = "";
            try
            {
                // Tests with the settings Connect would use: the given XML with the stored
                // parameters applied over it.
                using (RevizorClient c = new RevizorClient(SettingsFor(connectionXml)))
                    c.Ping();
                description = _russian ? "Связь с API Revizor установлена." : "Revizor API is reachable.";
                return Ok();
            }
            catch (Exception ex)
            {
                // The exception message becomes both the description and the error text, under
                // code 1001.
                description = ex.Message;
                demo = "";
                return Fail(1001, ex.Message);
            }
        }

        internal bool Connect(string equipmentType, string connectionXml, out string deviceId)
        {
            deviceId = "";
            // An empty type passes IsTsd, so calls that supply no type still connect.
            if (!IsTsd(equipmentType))
                return Fail(1002, "Unsupported equipment type: " + equipmentType);
            ConnectionSettings cfg = SettingsFor(connectionXml);
            if (string.IsNullOrEmpty(cfg.ApiUrl))
                return Fail(1003, "ApiUrl is empty");
            // Each Connect creates a new session, so connecting twice yields two independent ids.
            string id = Guid.NewGuid().ToString("N");
            lock (_sync)
                _sessions[id] = new Session { Settings = cfg };
            deviceId = id;
            DriverLog.Write("Connect " + id + " " + cfg.ApiUrl);
            return Ok();
        }

        private ConnectionSettings SettingsFor(string connectionXml)
        {
            ConnectionSettings cfg = ConnectionSettings.FromXml(connectionXml);
            string v;
            // Stored parameters override the XML. An empty stored URL is ignored, but an empty
            // stored token or warehouse does replace the XML value. A stored timeout applies only
            // if it parses to a positive number.
            if (_params.TryGetValue("ApiUrl", out v) && !string.IsNullOrEmpty(v)) cfg.ApiUrl = v.TrimEnd('/');
            if (_params.TryGetValue("ApiToken", out v)) cfg.ApiToken = v;
            if (_params.TryGetValue("WarehouseId", out v)) cfg.WarehouseId = v;
            int t;
            if (_params.TryGetValue("TimeoutSec", out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) && t > 0)
                cfg.TimeoutSec = t;
            return cfg;
        }

        internal bool Disconnect(string deviceId)
        {
            lock (_sync)
                _sessions.Remove(deviceId ?? "");
            DriverLog.Write("Disconnect " + deviceId);
            return Ok();
        }

        internal bool Upload(string deviceId, string goodsXml, string packageStatus)
        {
            Session s;
            if (!TrySession(deviceId, out s))
                return Fail(1004, "Device is not connected");
            try
            {
                bool fullLoad;
                List<CatalogItem> items = BpoXml.ParseGoodsTable(goodsXml, out fullLoad);
                // An empty package status is sent as "last".
                string pkg = string.IsNullOrEmpty(packageStatus) ? "last" : packageStatus;
                // The client is disposed after the call, and failures from parsing or the request
                // become error 1005.
                using (RevizorClient c = new RevizorClient(s.Settings))
                    c.UploadCatalog(items, pkg, fullLoad);
                DriverLog.Write("Upload " + items.Count + " status=" + pkg);
                return Ok();
            }
            catch (Exception ex)
            {
                return Fail(1005, ex.Message);
            }
        }

        internal bool Download(string deviceId, out string factXml)
        {
            factXml = "";
            Session s;
            if (!TrySession(deviceId, out s))
                return Fail(1004, "Device is not connected");
            try
            {
                List<FactLine> lines;
                using (RevizorClient c = new RevizorClient(s.Settings))
                    lines = c.DownloadFact();
                // Lines without barcodes are left out of the XML but still counted in the log
                // line.
                factXml = BpoXml.BuildFactXml(lines);
                DriverLog.Write("Download lines=" + lines.Count);
                return Ok();
            }
            catch (Exception ex)
            {
                return Fail(1006, ex.Message);
            }
        }

        internal bool Clear(string deviceId)
        {
            Session s;
            if (!TrySession(deviceId, out s))
                return Fail(1004, "Device is not connected");
            try
            {
                using (RevizorClient c = new RevizorClient(s.Settings))
                    c.ClearTable();
                DriverLog.Write("Clear " + deviceId);
                return Ok();
            }
            catch (Exception ex)
            {
                return Fail(1007, ex.Message);
            }
        }

        internal bool DoAction(string name)
        {
            if (string.Equals(name, "OpenLogFolder", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Creating the folder first lets it open even before any log line has been
                    // written.
                    System.IO.Directory.CreateDirectory(DriverLog.DirectoryPath);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = DriverLog.DirectoryPath,
                        UseShellExecute = true
                    });
                    return Ok();
                }
                catch (Exception ex)
                {
                    return Fail(1008, ex.Message);
                }
            }
            // The name is matched case-insensitively, and any other name fails with 1009.
            return Fail(1009, "Unknown action: " + name);
        }

        internal static bool IsTsd(string type)
        {
            // A null or empty type counts as a data collection terminal; otherwise the type must
            // contain one of the two names, in any letter case.
            if (string.IsNullOrEmpty(type))
                return true;
            return type.IndexOf("DataCollectionTerminal", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("ТерминалСбораДанных", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool TrySession(string id, out Session session)
        {
            // A null id is looked up as empty, which Connect never issues, so it finds no session.
            lock (_sync)
                return _sessions.TryGetValue(id ?? "", out session);
        }
    }
}
