/*
 * Defines the driver's method catalogue, where each entry pairs a Russian and an English name with
 * a parameter count, a return flag and a delegate run against a DriverHost. Array order is the
 * method numbering the COM classes use, so inserting or reordering entries renumbers every later
 * method. Delegates read inputs with GetS and write outputs with Set into the caller's argument
 * array. Several of them switch argument positions when given a shorter array.
 */
using System;
using System.Globalization;
namespace Revizor.Tsd
{
    internal sealed class MethodDef
    {
        public string Ru;
        public string En;
        public int Params;
        /// <summary>
        /// Receives the shared host and the caller's argument array, and its return value becomes
        /// the method result.
        /// </summary>
        public Func<DriverHost, object[], object> Invoke;
        /// <summary>
        /// No entry changes this default, so every method reports a return value.
        /// </summary>
        public bool HasReturn = true;
    }

    internal static class MethodTable
    {
        /// <summary>
        /// Built once when the class is initialised, and indexes into it are the method numbers.
        /// </summary>
        internal static readonly MethodDef[] All = Build();

        private static MethodDef[] Build()
        {
            return new MethodDef[]
            {
                M("ПолучитьРевизиюИнтерфейса", "GetInterfaceRevision", 0, (h, p) => 5000),
                M("ПолучитьВерсию", "GetVersion", 0, (h, p) => "1.0.23.0"),
                M("ПолучитьНомерВерсии", "GetVersionNumber", 0, (h, p) => 5000),
                M("ПолучитьОписание", "GetDescription", 7, GetDescription),
                M("ПолучитьОшибку", "GetLastError", 1, (h, p) =>
                {
                    // Writes the error text to the first argument and returns the numeric code,
                    // which is zero after a successful call.
                    Set(p, 0, h.LastErrorText);
                    return h.LastErrorCode;
                }),
                M("ПараметрыОборудования", "EquipmentParameters", 2, EquipmentParameters),
                M("ПолучитьПараметры", "GetParameters", 1, (h, p) =>
                {
                    // Returns the same parameter form as GetDriverParameters and
                    // EquipmentParameters.
                    Set(p, 0, ConnectionSettings.ParametersTableXml(h.Russian));
                    return h.Ok();
                }),
                M("УстановитьПараметр", "SetParameter", 2, (h, p) => h.SetParameter(GetS(p, 0), GetS(p, 1))),
                M("ПолучитьПараметр", "GetParameter", 2, GetParameter),
                M("УстановитьПараметры", "SetParameters", 1, (h, p) => h.SetDriverParameters(GetS(p, 0))),
                M("УстановитьПараметрыДрайвера", "SetDriverParameters", 1, (h, p) => h.SetDriverParameters(GetS(p, 0))),
                M("ПолучитьПараметрыДрайвера", "GetDriverParameters", 1, (h, p) =>
                {
                    Set(p, 0, ConnectionSettings.ParametersTableXml(h.Russian));
                    return h.Ok();
                }),
                M("ПодключитьОборудование", "ConnectEquipment", 3, ConnectEquipment),
                M("Подключить", "Connect", 3, ConnectEquipment),
                M("ОтключитьОборудование", "DisconnectEquipment", 1, (h, p) => h.Disconnect(GetS(p, 0))),
                M("Отключить", "Disconnect", 1, (h, p) => h.Disconnect(GetS(p, 0))),
                M("ТестированиеОборудования", "EquipmentTest", 4, EquipmentTest),
                M("ТестУстройства", "DeviceTest", 2, DeviceTest),
                M("АвтонастройкаОборудования", "EquipmentAutoSetup", 5, (h, p) =>
                {
                    // Fills in the terminal type and copies the second argument to the third, yet
                    // still fails with 1010, so the host gets these outputs together with an
                    // error.
                    Set(p, 0, "DataCollectionTerminal");
                    if (p != null && p.Length > 2)
                        Set(p, 2, GetS(p, 1));
                    return h.Fail(1010, h.Russian ? "Автонастройка не поддерживается" : "Auto-setup is not supported");
                }),
                M("УстановитьИнформациюПриложения", "SetApplicationInformation", 1, (h, p) =>
                {
                    DriverLog.Write("AppInfo " + GetS(p, 0));
                    return h.Ok();
                }),
                M("ПолучитьДополнительныеДействия", "GetAdditionalActions", 1, (h, p) =>
                {
                    Set(p, 0, BpoXml.AdditionalActionsXml());
                    return h.Ok();
                }),
                M("ВыполнитьДополнительноеДействие", "DoAdditionalAction", 1, (h, p) => h.DoAction(GetS(p, 0))),
                M("ПолучитьШаблонЛокализации", "GetLocalizationPattern", 1, (h, p) =>
                {
                    Set(p, 0, "");
                    return h.Fail(1011, "Localization is not supported");
                }),
                M("УстановитьЛокализацию", "SetLocalization", 2, (h, p) =>
                {
                    // Only the locale in the first argument is read, and the second declared
                    // parameter is ignored.
                    h.SetLocaleHint(GetS(p, 0));
                    return h.Ok();
                }),
                M("УстановитьЛокаль", "SetLocale", 2, (h, p) =>
                {
                    h.SetLocaleHint(GetS(p, 0));
                    return h.Ok();
                }),
                M("ВыгрузитьТаблицу", "UploadTable", 3, (h, p) => h.Upload(GetS(p, 0), GetS(p, 1), GetS(p, 2))),
                M("ЗагрузитьТаблицу", "DownloadTable", 2, (h, p) =>
                {
                    string xml;
                    // The XML is written to the second argument even on failure, in which case it
                    // is empty.
                    bool ok = h.Download(GetS(p, 0), out xml);
                    Set(p, 1, xml);
                    return ok;
                }),
                M("ОчиститьТаблицу", "ClearTable", 1, (h, p) => h.Clear(GetS(p, 0)))
            };
        }

        private static object GetDescription(DriverHost h, object[] p)
        {
            string xml = BpoXml.DriverDescriptionXml();
            // With at most one argument, the whole description XML goes into it; otherwise seven
            // arguments receive the individual fields in order.
            if (p == null || p.Length <= 1)
            {
                Set(p, 0, xml);
                return h.Ok();
            }
            Set(p, 0, "Revizor: терминал сбора данных");
            Set(p, 1, "Драйвер ТСД Revizor: выгрузка каталога и загрузка факта через API облака");
            Set(p, 2, "DataCollectionTerminal");
            Set(p, 3, 5000);
            Set(p, 4, true);
            Set(p, 5, true);
            Set(p, 6, "https://inventory-api.example/api/1c/tsd/driver/setup");
            return h.Ok();
        }

        private static object EquipmentParameters(DriverHost h, object[] p)
        {
            // The one-argument form writes the form to position 0. The longer form first checks
            // the type in position 0 and then writes to position 1.
            if (p == null || p.Length <= 1)
            {
                Set(p, 0, ConnectionSettings.ParametersTableXml(h.Russian));
                return h.Ok();
            }
            if (!DriverHost.IsTsd(GetS(p, 0)))
                return h.Fail(1002, "Unsupported equipment type");
            Set(p, 1, ConnectionSettings.ParametersTableXml(h.Russian));
            return h.Ok();
        }

        private static object ConnectEquipment(DriverHost h, object[] p)
        {
            string id;
            // With at most one argument, Connect gets no type and no XML, so only stored
            // parameters and defaults apply. Otherwise arguments 1 and 2 are the type and XML, and
            // the new id goes to position 0.
            if (p == null || p.Length <= 1)
            {
                bool ok = h.Connect("", "", out id);
                Set(p, 0, id);
                return ok;
            }
            bool r = h.Connect(GetS(p, 1), GetS(p, 2), out id);
            Set(p, 0, id);
            return r;
        }

        private static object EquipmentTest(DriverHost h, object[] p)
        {
            // With three or fewer arguments this falls back to DeviceTest, which ignores any
            // connection XML and writes the description and demo to positions 0 and 1.
            if (p == null || p.Length <= 2)
                return DeviceTest(h, p);
            string desc, demo;
            bool ok = h.EquipmentTest(GetS(p, 1), out desc, out demo);
            Set(p, 2, desc);
            Set(p, 3, demo);
            return ok;
        }

        private static object GetParameter(DriverHost h, object[] p)
        {
            string v;
            bool ok = h.GetParameter(GetS(p, 0), out v);
            Set(p, 1, v);
            return ok;
        }

        private static object DeviceTest(DriverHost h, object[] p)
        {
            string desc, demo;
            // Tests with an empty connection XML, so only stored parameters and defaults decide
            // the target.
            bool ok = h.EquipmentTest("", out desc, out demo);
            Set(p, 0, desc);
            Set(p, 1, demo);
            return ok;
        }

        private static MethodDef M(string ru, string en, int n, Func<DriverHost, object[], object> invoke)
        {
            return new MethodDef { Ru = ru, En = en, Params = n, Invoke = invoke };
        }

        internal static int Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return -1;
            // Both names are compared case-insensitively, and the first match in table order wins.
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Ru, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(All[i].En, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        internal static string GetS(object[] p, int i)
        {
            // Missing, null and DBNull values read as empty, and other values are converted with
            // the invariant culture, so 1.5 reads as "1.5".
            if (p == null || i < 0 || i >= p.Length || p[i] == null || p[i] is DBNull)
                return "";
            return Convert.ToString(p[i], CultureInfo.InvariantCulture) ?? "";
        }

        internal static void Set(object[] p, int i, object value)
        {
            // Writes outside the array are ignored, so delegates can set positions the caller did
            // not supply.
            if (p != null && i >= 0 && i < p.Length)
                p[i] = value;
        }
    }
}
