// Stand-in for the ERP's COM API, which can't be had here: documents, their lines, items, extra fields and the
// business object that saves and loads documents. Written from the library's callers alone.
using System;
using System.Collections.Generic;
using S50cCore18;
using S50cSys18;

namespace S50cBO18
{
    public interface ItemTransaction
    {
        TransBehaviorEnum TransBehavior { get; set; }
        string TransDocument { get; set; }
        string TransSerial { get; set; }
        double TransDocNumber { get; set; }
        DateTime CreateDate { get; set; }
        DateTime CreateTime { get; set; }
        DateTime ActualDeliveryDate { get; set; }
        Salesman Salesman { get; set; }
        string PartyProvinceID { get; set; }
        int PartyLocalityID { get; set; }
        Zone Zone { get; set; }
        WorkstationStamp WorkstationStamp { get; }
        Currency BaseCurrency { get; set; }
        string ContractReferenceNumber { get; set; }
        ExtraFieldList ExtraFieldList { get; }
        List<ItemTransactionDetail> Details { get; }
    }

    public class ItemTransactionClass : ItemTransaction
    {
        public TransBehaviorEnum TransBehavior { get; set; }
        public string TransDocument { get; set; } = "";
        public string TransSerial { get; set; } = "";
        public double TransDocNumber { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ActualDeliveryDate { get; set; }
        public Salesman Salesman { get; set; }
        public string PartyProvinceID { get; set; } = "";
        public int PartyLocalityID { get; set; }
        public Zone Zone { get; set; }
        public WorkstationStamp WorkstationStamp { get; } = new WorkstationStamp();
        public Currency BaseCurrency { get; set; }
        public string ContractReferenceNumber { get; set; } = "";
        public ExtraFieldList ExtraFieldList { get; } = new ExtraFieldListClass();
        public List<ItemTransactionDetail> Details { get; } = new List<ItemTransactionDetail>();
    }

    public class WorkstationStamp
    {
        public int SessionID { get; set; }
    }

    public interface ItemTransactionDetail
    {
        int LineID { get; set; }
        string ItemID { get; set; }
        string Description { get; set; }
        double Quantity { get; set; }
        string UnitOfSaleID { get; set; }
        string WarehouseID { get; set; }
        string DestinationWarehouseID { get; set; }
        string SerialNumber { get; set; }
        Currency BaseCurrency { get; set; }
        ItemProperties ItemProperties { get; }
    }

    public class ItemTransactionDetailClass : ItemTransactionDetail
    {
        public int LineID { get; set; }
        public string ItemID { get; set; } = "";
        public string Description { get; set; } = "";
        public double Quantity { get; set; }
        public string UnitOfSaleID { get; set; } = "";
        public string WarehouseID { get; set; } = "";
        public string DestinationWarehouseID { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public Currency BaseCurrency { get; set; }
        public ItemProperties ItemProperties { get; } = new ItemProperties();
    }

    // The property (lot) data of a document line.
    public class ItemProperties
    {
        public string PropertyID1 { get; set; } = "";
        public string PropertyID2 { get; set; } = "";
        public string PropertyID3 { get; set; } = "";
        public int ControlMode { get; set; }
        public bool UseExpirationDate { get; set; }
        public bool UseProductionDate { get; set; }
        public int ExpirationDateControl { get; set; }
        public double MaximumQuantity { get; set; }
        public bool UsePriceOnProp1 { get; set; }
        public bool UsePriceOnProp2 { get; set; }
        public bool UsePriceOnProp3 { get; set; }
        public int ControlType { get; set; }
        public double PhysicalQty { get; set; }
        public string PropertyValue1 { get; set; } = "";
        public DateTime ProductionDate { get; set; }
        public DateTime ExpirationDate { get; set; }

        public void ResetValues()
        {
            ItemProperties empty = new ItemProperties();
            // Each public property is copied from a fresh instance. Strings go back to empty, and
            // numbers, flags and dates go back to their defaults.
            foreach (var property in typeof(ItemProperties).GetProperties())
                property.SetValue(this, property.GetValue(empty));
        }
    }

    public interface Item
    {
        string ItemID { get; }
        string Description { get; }
        bool PropertyEnabled { get; }
        string PropertyID1 { get; }
        string PropertyID2 { get; }
        string PropertyID3 { get; }
        int PropertyControlMode { get; }
        bool PropertyUseExpirationDate { get; }
        bool PropertyUseProductionDate { get; }
        int PropertyExpirationDateControl { get; }
        double PropertyMaximumQuantity { get; }
        bool UsePriceOnProp1 { get; }
        bool UsePriceOnProp2 { get; }
        bool UsePriceOnProp3 { get; }
        int PropertyControlType { get; }
    }

    public class ItemClass : Item
    {
        public string ItemID { get; set; } = "";
        public string Description { get; set; } = "";
        public bool PropertyEnabled { get; set; }
        public string PropertyID1 { get; set; } = "";
        public string PropertyID2 { get; set; } = "";
        public string PropertyID3 { get; set; } = "";
        public int PropertyControlMode { get; set; }
        public bool PropertyUseExpirationDate { get; set; }
        public bool PropertyUseProductionDate { get; set; }
        public int PropertyExpirationDateControl { get; set; }
        public double PropertyMaximumQuantity { get; set; }
        public bool UsePriceOnProp1 { get; set; }
        public bool UsePriceOnProp2 { get; set; }
        public bool UsePriceOnProp3 { get; set; }
        public int PropertyControlType { get; set; }
    }

    public interface ExtraField
    {
        string TransDocument { get; set; }
        string TransSerial { get; set; }
        double TransDocNumber { get; set; }
        int ExtraFieldID { get; set; }
        string TextAnswer { get; set; }
        double NumberAnswer { get; set; }
        DateTime DateAnswer { get; set; }
        bool BooleanAnswer { get; set; }
        string MemoAnswer { get; set; }
    }

    public class ExtraFieldClass : ExtraField
    {
        public string TransDocument { get; set; } = "";
        public string TransSerial { get; set; } = "";
        public double TransDocNumber { get; set; }
        public int ExtraFieldID { get; set; }
        public string TextAnswer { get; set; } = "";
        public double NumberAnswer { get; set; }
        public DateTime DateAnswer { get; set; }
        public bool BooleanAnswer { get; set; }
        public string MemoAnswer { get; set; } = "";
    }

    public interface ExtraFieldList
    {
        int Count { get; }
        void Add(ExtraField field);
        ExtraField this[short index] { get; }
    }

    // Indexed from 1.
    public class ExtraFieldListClass : List<ExtraField>, ExtraFieldList
    {
        public ExtraField this[short index] => base[index - 1];
    }

    public interface DocumentSeriesNumber
    {
        string TransDocumentID { get; set; }
        string Series { get; set; }
        double DocNumber { get; set; }
    }

    public class DocumentSeriesNumberClass : DocumentSeriesNumber
    {
        public string TransDocumentID { get; set; } = "";
        public string Series { get; set; } = "";
        public double DocNumber { get; set; }
    }

    public interface DocumentSeriesNumberList : IEnumerable<DocumentSeriesNumber>
    {
        void Add(DocumentSeriesNumber number);
    }

    public class DocumentSeriesNumberListClass : List<DocumentSeriesNumber>, DocumentSeriesNumberList { }

    public class Customer
    {
        public double CustomerID { get; set; }
        public int ZoneID { get; set; }
        public int SalesmanId { get; set; }
        public string ProvinceID { get; set; } = "";
        public int LocalityID { get; set; }
    }

    public class Supplier
    {
        public double SupplierID { get; set; }
        public int ZoneID { get; set; }
        public string ProvinceID { get; set; } = "";
        public int LocalityID { get; set; }
    }

    public class Zone
    {
        public int ZoneID { get; set; }
    }

    public class Salesman
    {
        public int SalesmanID { get; set; }
    }

    public class Currency
    {
        public string CurrencyID { get; set; } = "";
    }

    public class ConfExtraFields
    {
        public int ExtraFieldID { get; set; }
        public string Name { get; set; } = "";
        public string Table { get; set; } = "";
        public bool TextField { get; set; }
        public bool NumberField { get; set; }
        public bool DataField { get; set; }
    }
}

namespace S50cBL18
{
    using S50cBO18;

    public interface GlobalSettings : IDisposable { }

    public class GlobalSettingsClass : GlobalSettings
    {
        public void Dispose() { }
    }

    public interface BSOItemTransactionDetail
    {
        DocumentTypeEnum TransactionType { get; set; }
        string UserPermissions { get; set; }
        FrontOfficePermissionEnum PermissionsType { get; set; }
    }

    public class BSOItemTransactionDetailClass : BSOItemTransactionDetail
    {
        public DocumentTypeEnum TransactionType { get; set; }
        public string UserPermissions { get; set; } = "";
        public FrontOfficePermissionEnum PermissionsType { get; set; }
    }

    public interface BSOItemTransaction
    {
        DocumentTypeEnum TransactionType { get; set; }
        BSOItemTransactionDetail BSOItemTransactionDetail { get; set; }
        ItemTransaction Transaction { get; set; }
        string UserPermissions { get; set; }
        double PartyID { get; set; }
        void InitNewTransaction(string document, string series, ref bool option1, bool option2, bool option3, ref bool option4);
        void Calculate(ref bool option1, bool option2);
        void SaveDocument(bool option1, bool option2, bool option3, bool option4, object option5);
        bool LoadItemTransaction(DocumentTypeEnum type, string series, string document, double number, ref bool option1, ref bool option2);
    }

    public class BSOItemTransactionClass : BSOItemTransaction
    {
        public DocumentTypeEnum TransactionType { get; set; }
        public BSOItemTransactionDetail BSOItemTransactionDetail { get; set; }
        public ItemTransaction Transaction { get; set; } = new ItemTransactionClass();
        public string UserPermissions { get; set; } = "";
        public double PartyID { get; set; }

        public void InitNewTransaction(string document, string series, ref bool option1, bool option2, bool option3, ref bool option4)
        {
            Transaction.TransDocument = document;
            Transaction.TransSerial = series;
        }

        // The lines carry no prices: there is nothing to compute.
        public void Calculate(ref bool option1, bool option2) { }

        // Keeps the document in memory under its type, series and number; a line of quantity 0 is refused
        // with a warning and nothing is kept.
        public void SaveDocument(bool option1, bool option2, bool option3, bool option4, object option5)
        {
            ItemTransactionDetail empty = Transaction.Details.Find(detail => detail.Quantity == 0);
            if (empty != null)
            {
                S50cSys18.GlobalSettingsClass.Warn(1, string.Format("A linha {0} do documento tem quantidade 0", empty.LineID));
                return;
            }
            Company.Current.Documents[(Transaction.TransDocument, Transaction.TransSerial, Transaction.TransDocNumber)] = Transaction;
            Company.Current.RegisterNumber(Transaction.TransDocument, Transaction.TransSerial, Transaction.TransDocNumber);
        }

        public bool LoadItemTransaction(DocumentTypeEnum type, string series, string document, double number, ref bool option1, ref bool option2)
        {
            ItemTransaction saved;
            if (!Company.Current.Documents.TryGetValue((document, series, number), out saved))
                return false;
            // This stub hands back the very object that SaveDocument stored, so later changes to
            // it also change the stored document. The ERP instead reads the document back from its
            // database.
            Transaction = saved;
            return true;
        }
    }
}
