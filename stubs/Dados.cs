// Stand-in for the ERP's COM API, which can't be had here: the data providers, which read the loaded company.
// Written from the library's callers alone.
using System;
using S50cBO18;
using S50cCore18;
using S50cSys18;

namespace S50cDL18
{
    public interface GlobalSettings : IDisposable
    {
        DSOFactory DSOCache { get; }
    }

    public class GlobalSettingsClass : GlobalSettings
    {
        public DSOFactory DSOCache { get; } = new DSOFactory();
        public void Dispose() { }
    }

    public class DSOFactory
    {
        public DSODocument DocumentProvider { get; } = new DSODocument();
        public DSODocumentSeries DocumentSeriesProvider { get; } = new DSODocumentSeries();
        public DSOCustomer CustomerProvider { get; } = new DSOCustomer();
        public DSOSupplier SupplierProvider { get; } = new DSOSupplier();
        public DSOZone ZoneProvider { get; } = new DSOZone();
        public DSOSalesman SalesmanProvider { get; } = new DSOSalesman();
        public DSOCurrency CurrencyProvider { get; } = new DSOCurrency();
        public DSOItem ItemProvider { get; } = new DSOItem();
        public DsoConfExtraFields ConfExtraFieldsProvider { get; } = new DsoConfExtraFields();
    }

    public class DSODocument
    {
        // The highest number saved or registered for the document and series, 0 when none.
        public double GetLastDocNumber(DocumentTypeEnum type, string series, string document, ref short docConfID)
        {
            double last;
            // Only numbers registered while this process runs are seen here, whereas the ERP reads
            // the series' last number from its database.
            Company.Current.LastNumbers.TryGetValue((document, series), out last);
            return last;
        }
    }

    public class DSODocumentSeries
    {
        public void SaveDocSeriesNumberList(DocumentSeriesNumberList numbers, string document1, string document2)
        {
            foreach (DocumentSeriesNumber number in numbers)
                Company.Current.RegisterNumber(number.TransDocumentID, number.Series, number.DocNumber);
        }
    }

    public class DSOCustomer
    {
        public Customer GetCustomer(double customerID, bool option1, bool option2, string option3, bool option4)
            => Company.Current.Customers.Find(customer => customer.CustomerID == customerID);
    }

    public class DSOSupplier
    {
        public Supplier GetSupplier(double supplierID, bool option1)
            => Company.Current.Suppliers.Find(supplier => supplier.SupplierID == supplierID);
    }

    public class DSOZone
    {
        public Zone GetZone(int zoneID) => Company.Current.Zones.Find(zone => zone.ZoneID == zoneID);
    }

    public class DSOSalesman
    {
        public Salesman GetSalesman(int salesmanID, ref string salesmanRef, ref SalesmanIDTypeEnum salesmanIDType)
            => Company.Current.Salesmen.Find(salesman => salesman.SalesmanID == salesmanID);
    }

    public class DSOCurrency
    {
        public bool CurrencyExists(string currencyID) => GetCurrency(currencyID, "") != null;

        public Currency GetCurrency(string currencyID, string option1)
            => Company.Current.Currencies.Find(currency => currency.CurrencyID == currencyID);
    }

    public class DSOItem
    {
        public Item GetItem(string itemID, Currency currency, ref bool option1, string option2)
            => Company.Current.Items.Find(item => item.ItemID == itemID);
    }

    public class DsoConfExtraFields
    {
        // 0 when the table has no extra field of that name.
        public double FindExtraField(string name, string table)
        {
            ConfExtraFields field = Company.Current.ExtraFields.Find(f => f.Name == name && f.Table == table);
            return field == null ? 0 : field.ExtraFieldID;
        }

        public ConfExtraFields GetConfExtraField(short extraFieldID)
            => Company.Current.ExtraFields.Find(field => field.ExtraFieldID == extraFieldID);
    }
}
