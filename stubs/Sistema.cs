// Stand-in for the ERP's COM API, which can't be had here: starting the system, its settings objects and the
// company's configuration. Written from the library's callers alone; the company is read from a data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using S50cBO18;
using S50cCore18;

namespace S50cAPI18
{
    public interface SystemStarter
    {
        string InitializationError { get; }
        int Initialize(string appOwner, string companyCode);
    }

    public class SystemStarterClass : SystemStarter
    {
        public string InitializationError { get; private set; } = "";

        // Loads the company from the data file named by its code (DEMO.json beside the program).
        public int Initialize(string appOwner, string companyCode)
        {
            string path = Path.Combine(AppContext.BaseDirectory, companyCode + ".json");
            if (!File.Exists(path))
            {
                InitializationError = string.Format("A empresa {0} não existe", companyCode);
                return 1;
            }
            JsonSerializerOptions options = new JsonSerializerOptions();
            // This lets the data file give enum values such as SeriesType by name as well as by
            // number.
            options.Converters.Add(new JsonStringEnumConverter());
            S50cSys18.Company.Current = JsonSerializer.Deserialize<S50cSys18.Company>(File.ReadAllText(path), options);
            return 0;
        }
    }
}

namespace S50cSys18
{
    // The loaded company: its configuration, master data, and the documents saved while it is loaded.
    internal class Company
    {
        internal static Company Current;

        public SystemSettings SystemSettings { get; set; }
        public List<Customer> Customers { get; set; } = new List<Customer>();
        public List<Supplier> Suppliers { get; set; } = new List<Supplier>();
        public List<Zone> Zones { get; set; } = new List<Zone>();
        public List<Salesman> Salesmen { get; set; } = new List<Salesman>();
        public List<Currency> Currencies { get; set; } = new List<Currency>();
        public List<ItemClass> Items { get; set; } = new List<ItemClass>();
        public List<ConfExtraFields> ExtraFields { get; set; } = new List<ConfExtraFields>();

        /// <summary>
        /// Unlike the ERP, which keeps saved documents and numbers in its database, these live only
        /// in memory. System.Text.Json skips internal fields, so each Initialize starts them empty.
        /// </summary>
        internal Dictionary<(string, string, double), ItemTransaction> Documents = new Dictionary<(string, string, double), ItemTransaction>();
        internal Dictionary<(string, string), double> LastNumbers = new Dictionary<(string, string), double>();

        internal void RegisterNumber(string document, string series, double number)
        {
            double last;
            LastNumbers.TryGetValue((document, series), out last);
            LastNumbers[(document, series)] = Math.Max(last, number);
        }
    }

    public delegate void WarningMessageEventHandler(int MessageID, ref string[] MessageParams);

    public interface GlobalSettings : IDisposable
    {
        SystemSettings SystemSettings { get; }
        event WarningMessageEventHandler WarningMessage;
        void DisposeQuickSearch();
    }

    public class GlobalSettingsClass : GlobalSettings
    {
        // The settings object that the documents report their warnings to: the last one created.
        private static GlobalSettingsClass warnings;

        public GlobalSettingsClass()
        {
            warnings = this;
        }

        public SystemSettings SystemSettings => Company.Current?.SystemSettings;
        public event WarningMessageEventHandler WarningMessage;

        internal static void Warn(int messageID, params string[] messageParams)
        {
            // The warning is dropped when no settings object has been created or no handler is
            // subscribed. messageParams is passed by ref, so a handler may replace the array.
            warnings?.WarningMessage?.Invoke(messageID, ref messageParams);
        }

        public void DisposeQuickSearch() { }

        // Unloads the company and drops the warning handlers.
        public void Dispose()
        {
            WarningMessage = null;
            Company.Current = null;
        }
    }

    // Declared by the library, which never uses it.
    public class SystemManager { }

    public class SystemSettings
    {
        public string User { get; set; } = "";
        public ConfWorkstation WorkstationInfo { get; set; } = new ConfWorkstation();
        public DocumentsSeriesList DocumentSeries { get; set; } = new DocumentsSeriesList();
        public SystemInfo SystemInfo { get; set; } = new SystemInfo();
        public TillSession TillSession { get; set; } = new TillSession();
    }

    public class ConfWorkstation
    {
        public DocumentList Document { get; set; } = new DocumentList();
    }

    public class CodeList<T> : Dictionary<string, T>
    {
        public bool IsInCollection(string code) => ContainsKey(code);
    }

    public class DocumentList : CodeList<Document> { }

    public class Document
    {
        public DocumentTypeEnum TransDocType { get; set; }
    }

    public class DocumentsSeriesList : CodeList<DocumentsSeries> { }

    public class DocumentsSeries
    {
        public SeriesTypeEnum SeriesType { get; set; }
    }

    public class SystemInfo
    {
        public bool UsePropertyItems { get; set; }
    }

    public class TillSession
    {
        public int SessionID { get; set; }
    }
}

namespace S50cData18
{
    public interface GlobalSettings : IDisposable
    {
        DataManager DataManager { get; }
    }

    public class GlobalSettingsClass : GlobalSettings
    {
        public DataManager DataManager { get; } = new DataManager();
        public void Dispose() { }
    }

    public class DataManager
    {
        // The stand-in keeps its data in memory and holds no connection.
        public void CloseConnections() { }
    }
}

namespace S50cCore18
{
    public interface GlobalSettings : IDisposable { }

    public class GlobalSettingsClass : GlobalSettings
    {
        public void Dispose() { }
    }

    public enum DocumentTypeEnum { igDocSales, igDocPurchase, igDocIndustrialProcess }
    public enum SeriesTypeEnum { igSeriesTypeExternal, igSeriesTypeInternal }
    public enum TransBehaviorEnum { igTransBehaviorOnline }
    public enum FrontOfficePermissionEnum { igFrontOfficePermission_OnlySetValues }
    public enum SalesmanIDTypeEnum { igSalesmanIDType_Unknown }
}

namespace S50cPrint18
{
    public interface GlobalSettings : IDisposable { }

    public class GlobalSettingsClass : GlobalSettings
    {
        public void Dispose() { }
    }
}
