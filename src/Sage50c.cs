/*
 * Drives the Sage 50c API for an integration. It starts and stops the API, reports what kind of
 * document the configured type is, and turns a DataTable of source lines into one sales or
 * purchase document, then records the result in u_KApps_DossierLin. The static settings objects
 * and the apiStarted flag are filled by pInitAPI and read by every other method, so pInitAPI must
 * succeed first; pDisposeAPI releases them. Document type, series, internal stamp and the DCO mode
 * come from KappsUtils.cAppUtils rather than from parameters. In pDocumentos, rows with the same
 * key that follow one another become one detail line, and each row is marked through
 * pAtualizaLinha; after saving, a commit runs, and on any exception a rollback resets the line
 * status.
 */
using System;
using System.Collections.Generic;
using System.Text;

using S50cAPI18;
using S50cSys18;
using S50cData18;
using S50cDL18;
using S50cBL18;
using S50cBO18;
using S50cCore18;
using S50cPrint18;
using System.Data;

namespace Sage50c
{
    public partial class Sage50c
    {
        /// <summary>
        /// Both events are raised with a null sender and null arguments. APIStarted fires once
        /// Initialize has succeeded in pInitAPI. APIStopped fires at the end of pDisposeAPI, and
        /// only when apiStarted was true.
        /// </summary>
        public static event EventHandler APIStarted;
        public static event EventHandler APIStopped;

        private static SystemManager sys_manager = null;
        private static S50cData18.GlobalSettings data_settings = null;
        private static S50cCore18.GlobalSettings core_settings = null;
        private static S50cSys18.GlobalSettings system_settings = null;
        private static S50cDL18.GlobalSettings dl_settings = null;
        private static S50cPrint18.GlobalSettings print_settings = null;
        private static S50cBL18.GlobalSettings bl_settings = null;
        /// <summary>
        /// Holds an extra detail for DCO documents. In pDocumentos, after each detail is added, a
        /// non-null value here is appended as one more line, the line counter moves past it, and
        /// the field is reset to null so the same detail is not added twice.
        /// </summary>
        private static ItemTransactionDetail itemtransdetailQuant = null;
        /// <summary>
        /// Set only after a successful Initialize. pDisposeAPI does nothing while it is false and
        /// clears it after releasing the settings objects.
        /// </summary>
        private static Boolean apiStarted = false;
        /// <summary>
        /// Holds the first parameter of the latest ERP warning whose first parameter was not empty,
        /// as written by Mensagens_Aviso. pDocumentos adds it to the error text when the saved
        /// document cannot be reloaded.
        /// </summary>
        private static string sMsgErro = "";
        private static string StampBI = ""; // Também foi preciso para a seleção de linhas
        private static string StampLinha = "";

        /// <summary>
        /// Inicia a API e as múltiplas variáveis do Sage 50c
        /// </summary>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public static bool pInitAPI(out string sMsg)
        {
            // Both out values and the owner code start empty. Every failure path below returns
            // false with the reason in sMsg.
            sMsg = "";
            string sAppOwner = "";

            SystemStarter oApi = null;

            // The first try only checks the company code and creates the starter object, so no
            // settings object exists yet when it fails.
            try
            {
                // Verifica se foi preenchido o parâmetro com o código da empresa
                if (KappsUtils.cAppUtils.CODIGO_EMPRESA == "")
                    throw new Exception("O Parâmetro código da empresa não foi preenchido!");

                oApi = new SystemStarterClass();
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }

            try
            {
                // Platform 1 starts the API under owner code CGCO; any other value uses CRTL.
                if (KappsUtils.cAppUtils.iPlataforma == 1)
                    sAppOwner = "CGCO"; // Gestão
                else
                    sAppOwner = "CRTL"; // Farmácia

                // All six settings objects are created before Initialize and kept in static
                // fields. The other methods reach the ERP through them, system_settings and
                // dl_settings above all.
                data_settings = new S50cData18.GlobalSettingsClass();
                system_settings = new S50cSys18.GlobalSettingsClass();
                dl_settings = new S50cDL18.GlobalSettingsClass();
                core_settings = new S50cCore18.GlobalSettingsClass();
                print_settings = new S50cPrint18.GlobalSettingsClass();
                bl_settings = new S50cBL18.GlobalSettingsClass();
                // The warning handler is attached before Initialize, so any warning raised from
                // here on updates sMsgErro.
                system_settings.WarningMessage += Mensagens_Aviso;

                // Inicializar a API
                if (oApi.Initialize(sAppOwner, KappsUtils.cAppUtils.CODIGO_EMPRESA) != 0)
                {
                    // Initialize reports failure with a nonzero result. The API's own error text
                    // is returned and apiStarted stays false.
                    sMsg = oApi.InitializationError;
                    oApi = null;

                    return false;
                }

                // Only this point marks the API as started, and that mark is what lets pDisposeAPI
                // release the settings objects later.
                apiStarted = true;

                if (APIStarted != null)
                    APIStarted(null, null);
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rotina de tratamento de avisos do ERP Sage50c
        /// </summary>
        /// <param name="MessageID"></param>
        /// <param name="MessageParams"></param>
        public static void Mensagens_Aviso(int MessageID, ref string[] MessageParams)
        {
            // A warning with no parameters, or with an empty first parameter, leaves the previous
            // text in place. MessageID is not read.
            if (MessageParams.Length > 0 && MessageParams[0] != "")
                sMsgErro = MessageParams[0];
        }
        /// <summary>
        /// Desativa a API do Sage50c
        /// </summary>
        public static void pDisposeAPI()
        {
            // A call made before a successful start does nothing. A second call also does nothing,
            // because the flag is cleared at the end of the first.
            if (apiStarted)
            {
                // Quick search is released first, while system_settings is still alive;
                // system_settings itself is disposed last of all.
                if (system_settings != null)
                    system_settings.DisposeQuickSearch();

                if (bl_settings != null)
                {
                    // Each settings object is disposed and its field set to null. The null checks
                    // then make a repeated pass skip objects already released.
                    bl_settings.Dispose();
                    bl_settings = null;
                }
                if (core_settings != null)
                {
                    core_settings.Dispose();
                    core_settings = null;
                }
                if (print_settings != null)
                {
                    print_settings.Dispose();
                    print_settings = null;
                }
                if (dl_settings != null)
                {
                    dl_settings.Dispose();
                    dl_settings = null;
                }
                if (data_settings != null)
                {
                    // The data manager's connections are closed before the data settings object is
                    // disposed.
                    data_settings.DataManager.CloseConnections();
                    data_settings.Dispose();
                    data_settings = null;
                }
                if (system_settings != null)
                {
                    system_settings.Dispose();
                    system_settings = null;
                }
                if (sys_manager != null)
                {
                    sys_manager = null;
                }

                // The flag is cleared before APIStopped is raised, so handlers already see the API
                // as stopped.
                apiStarted = false;
                if (APIStopped != null)
                    APIStopped(null, null);
            }
        }

        /// <summary>
        /// Determina o que o documento a importar faz
        /// </summary>
        /// <param name="sCFType"> C(liente) F(ornecedor) S(tock)</param>
        /// <param name="bVendas"></param>
        /// <param name="bCompras"></param>
        /// <param name="bStock"> O documento é de stock</param>
        /// <param name="sMsg"></param>
        public static void pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bCompras, out bool bStock, out string sMsg)
        {
            // All outputs get defaults first. A type that is neither purchase, sales nor
            // industrial process returns "" and three false flags with no message.
            sMsg = "";
            sCFType = "";
            bVendas = false;
            bCompras = false;
            bStock = false;
            try
            {
                // Reads the transaction type of the document configured in cAppUtils.sTipoDoc from
                // the workstation settings. This needs system_settings, which pInitAPI creates.
                DocumentTypeEnum eDocumentType = (DocumentTypeEnum)((SystemSettings)system_settings.SystemSettings).
                    WorkstationInfo.Document[KappsUtils.cAppUtils.sTipoDoc].TransDocType;
                // The three checks are independent, but a type can match only one. Purchase maps
                // to F, sales to C, and industrial process to S with the stock flag.
                if (eDocumentType == DocumentTypeEnum.igDocPurchase)
                {
                    bCompras = true;
                    sCFType = "F";
                }
                if (eDocumentType == DocumentTypeEnum.igDocSales)
                {
                    bVendas = true;
                    sCFType = "C";
                }
                if (eDocumentType == DocumentTypeEnum.igDocIndustrialProcess)
                {
                    bStock = true;
                    sCFType = "S";
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                // An exception with an empty message still gives a non-empty sMsg, so callers can
                // test sMsg against "" to detect failure.
                if (sMsg == "")
                    sMsg = "Erro a listar o tipo de documento";
            }
        }

        /// <summary>
        /// Integra documentos no Sage50c
        /// </summary>
        /// <param name="dttable"></param>
        /// <param name="sCabuser1"></param>
        /// <param name="sCabuser2"></param>
        /// <param name="sCabuser3"></param>
        /// <param name="sMoeda"></param>
        /// <param name="sCodLote"> Equivale ao puupropriedade1 do Sage50c</param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public static Boolean pDocumentos(DataTable dttable, string sCabuser1, string sCabuser2, string sCabuser3, string sMoeda, string sCodLote, string sEstadoFecho, out string sMsg)
        {
            sMsg = "";
            // iNumLinhas is the line number for the next detail. rowsCount is the 1-based position
            // of the current row. dAcumulado and dAcumulado2 hold the current row's Qty and Qty2.
            // dAcumulado1 and dAcumulado3 carry the running totals of a group of merged rows until
            // its detail is written.
            int iNumLinhas = 0;
            int rowsCount = 0;
            double dAcumulado = 0;
            double dAcumulado1 = 0;
            double dAcumulado2 = 0;
            double dAcumulado3 = 0;
            Boolean bGravou = false;
            Boolean bInit = false;
            Boolean bParam = false;
            string sChavePesquisa = "";
            // The three _Anterior variables keep the StampBO, StampBi and StampLin of the last row
            // processed. The final commit and the rollback receive the Bi and line values;
            // sChavePesquisa is later reused for the generated document reference.
            string sChavePesquisa_Anterior = "";
            string sChavePesquisa_linha_Anterior = "";
            string sChavePesquisa_Bi_Anterior = "";
            // These nine values hold the grouping key read from the previous row, or from the
            // first row itself, for comparison with the current row.
            string sStampBi = "";
            string sRef = "";
            string sLote = "";
            string sArmazem = "";
            string sArmazemDestino = "";
            string sNumero_Serie = "";
            string sqttum = "";
            string sqtt2um = "";

            Boolean bAfectaStock = false;

            BSOItemTransaction itemtrans = null;
            ItemTransaction trans = null;
            Customer cust = null;
            Supplier supp = null;
            Zone zone = null;
            ExtraField campo_extra = null;
            // Collects the header extra fields of one row. It is replaced with a new list after
            // each row.
            ExtraFieldList extras_list = new ExtraFieldListClass();

            try
            {
                // A null or empty table fails before any API object is built, and the catch block
                // still runs the rollback.
                if (dttable == null || dttable.Rows.Count <= 0)
                    throw new Exception("Documento sem linhas");

                // Validar documentos
                if (!((DocumentList)((ConfWorkstation)((SystemSettings)system_settings.SystemSettings).
                      WorkstationInfo).Document).IsInCollection(KappsUtils.cAppUtils.sTipoDoc))
                    throw new Exception(string.Format("O documento {0} não existe ou não foi preenchido corretamente", KappsUtils.cAppUtils.sTipoDoc));


                // The document configuration is read only after IsInCollection has confirmed that
                // the type exists.
                Document doc = ((DocumentList)((ConfWorkstation)((SystemSettings)system_settings.SystemSettings).WorkstationInfo).Document)[KappsUtils.cAppUtils.sTipoDoc];

                // The series code from cAppUtils.sSeccao must be in the document series list
                // before its type can be inspected.
                if (!((DocumentsSeriesList)((SystemSettings)system_settings.SystemSettings).DocumentSeries).IsInCollection(KappsUtils.cAppUtils.sSeccao))
                    throw new Exception(string.Format("A série {0} não existe ou não foi preenchida corretamente", KappsUtils.cAppUtils.sSeccao));

                // Only an external series accepts a document number given from outside, and this
                // method assigns that number itself.
                if (((DocumentsSeries)((DocumentsSeriesList)((SystemSettings)system_settings.SystemSettings).DocumentSeries)[KappsUtils.cAppUtils.sSeccao]).SeriesType != SeriesTypeEnum.igSeriesTypeExternal)
                    throw new Exception(string.Format("A série {0} não está configurada para ser externa", KappsUtils.cAppUtils.sSeccao));

                // Only sales and purchase types pass. Industrial process documents, which
                // pTipoDocIntegrar reports as stock, are rejected here.
                DocumentTypeEnum DocumentType = doc.TransDocType;

                if ((DocumentType != DocumentTypeEnum.igDocSales) && (DocumentType != DocumentTypeEnum.igDocPurchase))
                    throw new Exception(string.Format("O documento {0} não é de compra/venda", KappsUtils.cAppUtils.sTipoDoc));

                // The business object and its detail object both get the document's transaction
                // type. The detail object also gets the current user, is handed to itemtrans, and
                // the local reference is dropped.
                itemtrans = new BSOItemTransactionClass();
                itemtrans.TransactionType = DocumentType;

                BSOItemTransactionDetail itemtransdetail = new BSOItemTransactionDetailClass();
                itemtransdetail.TransactionType = DocumentType;
                itemtransdetail.UserPermissions = ((SystemSettings)system_settings.SystemSettings).User;
                itemtransdetail.PermissionsType = FrontOfficePermissionEnum.igFrontOfficePermission_OnlySetValues;

                itemtrans.BSOItemTransactionDetail = itemtransdetail;
                itemtransdetail = null;

                // A fresh transaction object is attached before InitNewTransaction prepares it for
                // the configured type and series. bInit and bParam are passed by reference, and
                // their values after the call are not read.
                itemtrans.Transaction = new ItemTransactionClass();
                itemtrans.Transaction.TransBehavior = TransBehaviorEnum.igTransBehaviorOnline;

                bInit = true;
                bParam = false;
                itemtrans.InitNewTransaction(KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sSeccao, ref bInit, false, true, ref bParam);
                short docconfid = 0;
                // The number is the last number stored for this type and series, plus one: a last
                // number of 41 gives document 42. The same c_Nr is later used to reload the
                // document, to store the series number and to build the reference.
                double c_Nr = ((DSODocument)((DSOFactory)dl_settings.DSOCache).DocumentProvider).GetLastDocNumber(DocumentType, KappsUtils.cAppUtils.sSeccao, KappsUtils.cAppUtils.sTipoDoc, ref docconfid) + 1;
                itemtrans.Transaction.TransDocNumber = c_Nr;

                // trans refers to the same transaction object as itemtrans.Transaction, so header
                // and detail changes made through it go into the document being saved.
                trans = itemtrans.Transaction;
                if (trans == null)
                    throw new Exception(string.Format("Não foi possível inicializar o documento {0} da série {1} número {2}", KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sSeccao, c_Nr));
                itemtrans.UserPermissions = ((SystemSettings)system_settings.SystemSettings).User;
                // Every row rewrites the header fields (party, dates, zone, currency, contract
                // reference), so the last row's values are the ones saved. Detail lines are built
                // during the same pass.
                foreach (DataRow rowLin in dttable.Rows)
                {
                    if (DocumentType == DocumentTypeEnum.igDocSales)
                    {
                        // EntityNumber is converted to a number and must match an existing
                        // customer, whose zone becomes the document zone. For purchase documents
                        // cust is never set, so it stays null when passed to pLinhasDoc.
                        cust = ((DSOCustomer)((DSOFactory)dl_settings.DSOCache).CustomerProvider).GetCustomer(MSSDUtils.cConversions.sysStringToDouble(rowLin["EntityNumber"].ToString()), false, true, "", false);
                        if (cust == null) throw new Exception("O cliente não existe no Sage 50c");
                        zone = ((DSOZone)((DSOFactory)dl_settings.DSOCache).ZoneProvider).GetZone(cust.ZoneID);
                    }

                    if (DocumentType == DocumentTypeEnum.igDocPurchase)
                    {
                        // For purchases the same column must match an existing supplier, and the
                        // supplier's zone is used instead.
                        supp = ((DSOSupplier)((DSOFactory)dl_settings.DSOCache).SupplierProvider).GetSupplier(MSSDUtils.cConversions.sysStringToDouble(rowLin["EntityNumber"].ToString()), false);
                        if (supp == null) throw new Exception("O fornecedor não existe no Sage 50c");
                        zone = ((DSOZone)((DSOFactory)dl_settings.DSOCache).ZoneProvider).GetZone(supp.ZoneID);
                    }
                    // The party is set from each row in turn, so the last row's entity is kept.
                    itemtrans.PartyID = MSSDUtils.cConversions.sysStringToDouble(rowLin["EntityNumber"].ToString());

                    // The date and time columns are joined into one value. That value is used for
                    // the creation date, the creation time and the actual delivery date.
                    trans.CreateDate = MSSDUtils.cConversions.sysMSSDateTimeToDateTime(rowLin["MovDate"].ToString() + rowLin["MovTime"].ToString());
                    trans.CreateTime = trans.CreateDate;
                    trans.ActualDeliveryDate = trans.CreateDate;

                    // For entity type C, the salesman comes from the customer looked up above, and
                    // an unknown salesman aborts the document. Province and locality are copied
                    // only when the customer has them.
                    if (rowLin["EntityType"].ToString() == "C")
                    {
                        string sSalesmanRef = "";
                        SalesmanIDTypeEnum eSalesmanIDType = SalesmanIDTypeEnum.igSalesmanIDType_Unknown;
                        trans.Salesman = ((DSOSalesman)((DSOFactory)dl_settings.DSOCache).SalesmanProvider).GetSalesman(cust.SalesmanId, ref sSalesmanRef, ref eSalesmanIDType);
                        if (trans.Salesman == null)
                            throw new Exception("O Vendedor não existe no ERP!");
                        if (cust.ProvinceID != "")
                            trans.PartyProvinceID = cust.ProvinceID;
                        if (cust.LocalityID != 0)
                            trans.PartyLocalityID = cust.LocalityID;
                    }

                    // Type F copies province and locality from the supplier in the same way, again
                    // only when they are set.
                    if (rowLin["EntityType"].ToString() == "F")
                    {
                        if (supp.ProvinceID != "")
                            trans.PartyProvinceID = supp.ProvinceID;
                        if (supp.LocalityID != 0)
                            trans.PartyLocalityID = supp.LocalityID;
                    }

                    trans.Zone = zone;
                    // The workstation stamp takes the session id of the current till session from
                    // the system settings.
                    trans.WorkstationStamp.SessionID = ((S50cSys18.TillSession)((S50cSys18.SystemSettings)system_settings.SystemSettings).TillSession).SessionID;

                    // The currency parameter is checked inside the loop, so an empty or unknown
                    // code fails on the first row, before any line is built.
                    if (sMoeda == "")
                        throw new Exception("O parâmetro da moeda não foi preenchido!");

                    if (((DSOCurrency)((DSOFactory)dl_settings.DSOCache).CurrencyProvider).CurrencyExists(sMoeda) == false)
                        throw new Exception("O parâmetro da moeda não foi preenchido corretamente!");

                    trans.BaseCurrency = ((DSOCurrency)((DSOFactory)dl_settings.DSOCache).CurrencyProvider).GetCurrency(sMoeda, "");
                    // The source document number is kept as the contract reference.
                    trans.ContractReferenceNumber = rowLin["ExternalDocNum"].ToString();

                    // A header user field is taken only when both its configured extra-field name
                    // and the row's value are non-empty. pProcessaCamposExtraDocs returns null and
                    // fills sMsg on failure, so sMsg is tested before the field is added.
                    if (sCabuser1 != "" && rowLin["CabUserField1"].ToString() != "")
                    {
                        campo_extra = pProcessaCamposExtraDocs(KappsUtils.cAppUtils.sSeccao, KappsUtils.cAppUtils.sTipoDoc, itemtrans.Transaction.TransDocNumber, rowLin["CabUserField1"].ToString(), sCabuser1, out sMsg);
                        if (sMsg != "") throw new Exception("Erro processamento dos campos extra: " + sMsg);
                        extras_list.Add(campo_extra);
                    }
                    if (sCabuser2 != "" && rowLin["CabUserField2"].ToString() != "")
                    {
                        campo_extra = pProcessaCamposExtraDocs(KappsUtils.cAppUtils.sSeccao, KappsUtils.cAppUtils.sTipoDoc, itemtrans.Transaction.TransDocNumber, rowLin["CabUserField2"].ToString(), sCabuser2, out sMsg);
                        if (sMsg != "") throw new Exception("Erro processamento dos campos extra: " + sMsg);
                        extras_list.Add(campo_extra);
                    }
                    if (sCabuser3 != "" && rowLin["CabUserField3"].ToString() != "")
                    {
                        campo_extra = pProcessaCamposExtraDocs(KappsUtils.cAppUtils.sSeccao, KappsUtils.cAppUtils.sTipoDoc, itemtrans.Transaction.TransDocNumber, rowLin["CabUserField3"].ToString(), sCabuser3, out sMsg);
                        if (sMsg != "") throw new Exception("Erro processamento dos campos extra: " + sMsg);
                        extras_list.Add(campo_extra);
                    }

                    // The extra-field list is indexed from 1, using a short index. It holds only
                    // this row's fields; they are header fields, so the document takes them once,
                    // from the first row that fills any.
                    if (trans.ExtraFieldList.Count == 0)
                        for (int i = 1; i <= extras_list.Count; i++)
                            trans.ExtraFieldList.Add(extras_list[(short)i]);
                    // A new list per row stops one row's fields from piling onto the next.
                    extras_list = new ExtraFieldListClass();

                    // The line number goes up for every row. A row merged into the row after it
                    // gives the number back with iNumLinhas - 1.
                    iNumLinhas += 1;
                    // bAfectaStock is true only for DCO, and it is passed as the bnew argument of
                    // pAtualizaLinha.
                    bAfectaStock = (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO");

                    ItemTransactionDetail trans_detail = new ItemTransactionDetailClass();

                    Item item = new ItemClass();
                    bParam = false;
                    // The item is looked up by Ref, using the new detail's base currency. bParam
                    // is reset first because it is passed by reference.
                    item = ((DSOItem)((DSOFactory)dl_settings.DSOCache).ItemProvider).GetItem(rowLin["Ref"].ToString(), trans_detail.BaseCurrency, ref bParam, "");

                    // The key compared below comes from the previous row. For the first row it is
                    // taken from the row itself, so the first row always counts as a match.
                    rowsCount++;
                    if (rowsCount == 1)
                    {
                        sChavePesquisa = rowLin["StampBo"].ToString();
                        sStampBi = rowLin["StampBi"].ToString();
                        sRef = rowLin["Ref"].ToString();
                        sLote = rowLin["Lot"].ToString();
                        sArmazem = rowLin["Warehouse"].ToString();
                        sArmazemDestino = rowLin["WarehouseOut"].ToString();
                        sNumero_Serie = rowLin["Serial"].ToString();
                        sqttum = rowLin["QtyUM"].ToString();
                        sqtt2um = rowLin["Qty2UM"].ToString();
                    }
                    else
                    {
                        sChavePesquisa = dttable.Rows[rowsCount - 2]["StampBo"].ToString();
                        sStampBi = dttable.Rows[rowsCount - 2]["StampBi"].ToString();
                        sRef = dttable.Rows[rowsCount - 2]["Ref"].ToString();
                        sLote = dttable.Rows[rowsCount - 2]["Lot"].ToString();
                        sArmazem = dttable.Rows[rowsCount - 2]["Warehouse"].ToString();
                        sArmazemDestino = dttable.Rows[rowsCount - 2]["WarehouseOut"].ToString();
                        sNumero_Serie = dttable.Rows[rowsCount - 2]["Serial"].ToString();
                        sqttum = dttable.Rows[rowsCount - 2]["QtyUM"].ToString();
                        sqtt2um = dttable.Rows[rowsCount - 2]["Qty2UM"].ToString();
                    }

                    // These are only the current row's quantities; the running totals live in
                    // dAcumulado1 and dAcumulado3.
                    dAcumulado = MSSDUtils.cConversions.sysStringToDouble(rowLin["Qty"].ToString());
                    dAcumulado2 = MSSDUtils.cConversions.sysStringToDouble(rowLin["Qty2"].ToString());

                    // Nine columns form the merge key: StampBO, StampBi, Ref, Lot, Warehouse,
                    // WarehouseOut, Serial, QtyUM and Qty2UM. This branch runs for the first row
                    // and for any row equal to the previous one, and it adds the row's quantities
                    // to the running totals.
                    if (sChavePesquisa == rowLin["StampBO"].ToString() &&
                        sStampBi == rowLin["StampBi"].ToString() &&
                        sRef == rowLin["Ref"].ToString() &&
                        sLote == rowLin["Lot"].ToString() &&
                        sArmazem == rowLin["Warehouse"].ToString() &&
                        sArmazemDestino == rowLin["WarehouseOut"].ToString() &&
                        sNumero_Serie == rowLin["Serial"].ToString() &&
                        sqttum == rowLin["QtyUM"].ToString() &&
                        sqtt2um == rowLin["Qty2UM"].ToString())
                    {
                        dAcumulado1 = dAcumulado1 + dAcumulado;
                        dAcumulado3 = dAcumulado3 + dAcumulado2;

                        if (dttable.Rows.Count > rowsCount)
                        {
                            if (dttable.Rows[rowsCount]["StampBO"].ToString() == rowLin["StampBO"].ToString() &&
                                dttable.Rows[rowsCount]["StampBi"].ToString() == rowLin["StampBi"].ToString() &&
                                dttable.Rows[rowsCount]["Ref"].ToString() == rowLin["Ref"].ToString() &&
                                dttable.Rows[rowsCount]["Lot"].ToString() == rowLin["Lot"].ToString() &&
                                dttable.Rows[rowsCount]["Warehouse"].ToString() == rowLin["Warehouse"].ToString() &&
                                dttable.Rows[rowsCount]["WarehouseOut"].ToString() == rowLin["WarehouseOut"].ToString() &&
                                dttable.Rows[rowsCount]["Serial"].ToString() == rowLin["Serial"].ToString() &&
                                dttable.Rows[rowsCount]["QtyUM"].ToString() == rowLin["QtyUM"].ToString() &&
                                dttable.Rows[rowsCount]["Qty2UM"].ToString() == rowLin["Qty2UM"].ToString())
                            {
                                iNumLinhas = iNumLinhas - 1;
                                pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                                if (sMsg != "") throw new Exception("Docs, erro atualizar linhas: " + sMsg);
                                sChavePesquisa_Anterior = rowLin["StampBO"].ToString();
                                sChavePesquisa_Bi_Anterior = rowLin["StampBi"].ToString();
                                sChavePesquisa_linha_Anterior = rowLin["StampLin"].ToString();
                                continue;
                            }

                            // The next row has a different key, so the group ends here. pLinhasDoc
                            // builds the detail from the totals and the current row, and the
                            // detail is added to the document before sMsg is checked.
                            trans_detail = pLinhasDoc(item, trans, trans_detail, cust, rowLin, dAcumulado1, dAcumulado3, sMoeda, iNumLinhas, sCodLote, sEstadoFecho, out sMsg);
                            trans.Details.Add(trans_detail);

                            if (sMsg != "") throw new Exception("Erro processamento das linhas no documento: " + sMsg);

                            // The DCO extra detail takes a line number of its own, so the next
                            // detail is numbered after it.
                            if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO" && itemtransdetailQuant != null)
                            {
                                trans.Details.Add(itemtransdetailQuant);
                                iNumLinhas++;
                                itemtransdetailQuant = null;
                            }

                            // The totals are reset so the next group starts from zero.
                            dAcumulado1 = 0;
                            dAcumulado3 = 0;

                            // The row is marked integrated, and its stamps become the previous
                            // stamps handed to the final commit or rollback.
                            pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                            if (sMsg != "") throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                            sChavePesquisa_Anterior = rowLin["StampBO"].ToString();
                            sChavePesquisa_Bi_Anterior = rowLin["StampBi"].ToString();
                            sChavePesquisa_linha_Anterior = rowLin["StampLin"].ToString();
                        }

                        // Reached only for the last row of the table when it matches the previous
                        // row; it closes the final group the same way. It cannot run together with
                        // the block above, which needs at least one more row.
                        if (dttable.Rows.Count == rowsCount)
                        {
                            trans_detail = pLinhasDoc(item, trans, trans_detail, cust, rowLin, dAcumulado1, dAcumulado3, sMoeda, iNumLinhas, sCodLote, sEstadoFecho, out sMsg);
                            trans.Details.Add(trans_detail);

                            if (sMsg != "") throw new Exception("Erro processamento das linhas no documento: " + sMsg);

                            if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO" && itemtransdetailQuant != null)
                            {
                                trans.Details.Add(itemtransdetailQuant);
                                iNumLinhas++;
                                itemtransdetailQuant = null;
                            }

                            dAcumulado1 = 0;
                            dAcumulado3 = 0;

                            pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                            if (sMsg != "") throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                            sChavePesquisa_Anterior = rowLin["StampBO"].ToString();
                            sChavePesquisa_Bi_Anterior = rowLin["StampBi"].ToString();
                            sChavePesquisa_linha_Anterior = rowLin["StampLin"].ToString();
                        }
                    }
                    else
                    {
                        // The row starts a new key. If the next row shares that key, the row opens
                        // a new group without building a detail yet. The totals are zero at this
                        // point, because the previous row ended its group, so they start from this
                        // row's quantities.
                        if ((rowsCount + 1) <= dttable.Rows.Count)
                        {
                            if (dttable.Rows[rowsCount]["StampBO"].ToString() == rowLin["StampBO"].ToString() &&
                                dttable.Rows[rowsCount]["StampBi"].ToString() == rowLin["StampBi"].ToString() &&
                                dttable.Rows[rowsCount]["Ref"].ToString() == rowLin["Ref"].ToString() &&
                                dttable.Rows[rowsCount]["Lot"].ToString() == rowLin["Lot"].ToString() &&
                                dttable.Rows[rowsCount]["Warehouse"].ToString() == rowLin["Warehouse"].ToString() &&
                                dttable.Rows[rowsCount]["WarehouseOut"].ToString() == rowLin["WarehouseOut"].ToString() &&
                                dttable.Rows[rowsCount]["Serial"].ToString() == rowLin["Serial"].ToString() &&
                                dttable.Rows[rowsCount]["QtyUM"].ToString() == rowLin["QtyUM"].ToString() &&
                                dttable.Rows[rowsCount]["Qty2UM"].ToString() == rowLin["Qty2UM"].ToString())
                            {
                                // The line number is given back, because the detail for this group
                                // will be built on a later row.
                                iNumLinhas = iNumLinhas - 1;
                                dAcumulado1 = dAcumulado1 + dAcumulado;
                                dAcumulado3 = dAcumulado3 + dAcumulado2;

                                pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                                if (sMsg != "") throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                                sChavePesquisa_Anterior = rowLin["StampBO"].ToString();
                                sChavePesquisa_Bi_Anterior = rowLin["StampBi"].ToString();
                                sChavePesquisa_linha_Anterior = rowLin["StampLin"].ToString();
                                continue;
                            }
                            else
                            {
                                // The next row differs, so this row stands alone and its own
                                // quantities become the detail's totals.
                                dAcumulado1 = dAcumulado;
                                dAcumulado3 = dAcumulado2;
                            }
                        }
                        else
                        {
                            // This is the last row and it differs from the row before, so it also
                            // becomes a detail on its own quantities.
                            dAcumulado1 = dAcumulado;
                            dAcumulado3 = dAcumulado2;
                        }

                        // Rows[rowsCount - 1] is the current row, because rowsCount is 1-based.
                        trans_detail = pLinhasDoc(item, trans, trans_detail, cust, dttable.Rows[rowsCount - 1], dAcumulado1, dAcumulado3, sMoeda, iNumLinhas, sCodLote, sEstadoFecho, out sMsg);
                        trans.Details.Add(trans_detail);

                        if (sMsg != "") throw new Exception("Erro processamento das linhas nas vendas: " + sMsg);

                        if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO" && itemtransdetailQuant != null)
                        {
                            trans.Details.Add(itemtransdetailQuant);
                            iNumLinhas++;
                            itemtransdetailQuant = null;
                        }

                        // The totals are reset after the detail so that a following group starts
                        // clean.
                        dAcumulado1 = 0;
                        dAcumulado3 = 0;

                        pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                        if (sMsg != "") throw new Exception("Vendas, erro atualizar linhas: " + sMsg);

                        sChavePesquisa_Anterior = rowLin["StampBO"].ToString();
                        sChavePesquisa_Bi_Anterior = rowLin["StampBi"].ToString();
                        sChavePesquisa_linha_Anterior = rowLin["StampLin"].ToString();
                    }

                    item = null;

                    // Every row that reaches the end of the loop body is one that produced a
                    // detail, and it is marked once more here. Rows absorbed into a later one were
                    // marked once, before continue.
                    pAtualizaLinha(false, false, rowLin["StampBO"].ToString(), rowLin["StampBi"].ToString(), rowLin["StampLin"].ToString(), sChavePesquisa_Anterior, bAfectaStock, out sMsg);
                }

                // After all rows, totals are calculated and the document is saved. No lines are
                // added after this point.
                bParam = true;
                itemtrans.Calculate(ref bParam, true);
                itemtrans.SaveDocument(false, false, false, false, null);

                bParam = true;
                bGravou = true;
                // Reloading the document by type, series and number is the success check. When the
                // document is not found, the last ERP warning captured in sMsgErro, if any, goes
                // into the error.
                if (!itemtrans.LoadItemTransaction(DocumentType, KappsUtils.cAppUtils.sSeccao, KappsUtils.cAppUtils.sTipoDoc, c_Nr, ref bParam, ref bGravou))
                {
                    if (sMsgErro == "")
                        throw new Exception(string.Format("Não foi possível integrar o documento {0} da série {1} número {2}", KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sSeccao, c_Nr));
                    else
                        throw new Exception(string.Format("Erro ao integrar o documento {0} da série {1} número {2}, erro: {3}", KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sSeccao, c_Nr, sMsgErro));
                }

                // Records c_Nr as the document number of this type and series through the
                // document-series provider.
                DocumentSeriesNumberList documentseriesnumb_list = new DocumentSeriesNumberListClass();
                DocumentSeriesNumber documentseriesnumb = new DocumentSeriesNumberClass();
                documentseriesnumb.TransDocumentID = KappsUtils.cAppUtils.sTipoDoc;
                documentseriesnumb.Series = KappsUtils.cAppUtils.sSeccao;
                documentseriesnumb.DocNumber = c_Nr;

                documentseriesnumb_list.Add(documentseriesnumb);
                ((DSODocumentSeries)((DSOFactory)dl_settings.DSOCache).DocumentSeriesProvider).SaveDocSeriesNumberList(documentseriesnumb_list, KappsUtils.cAppUtils.sTipoDoc, KappsUtils.cAppUtils.sTipoDoc);

                // Builds the generated document reference from type, series and number: type FT,
                // series A and number 42 give "FT A/42". The commit that follows writes it into
                // StampDocGer and chooses lines only by the internal stamp list, not by the line
                // stamps passed with it.
                sChavePesquisa = KappsUtils.cAppUtils.sTipoDoc + " " + KappsUtils.cAppUtils.sSeccao + "/" + c_Nr.ToString();

                // The commit marks every still-open line ('A') of the sources as closed ('F') and
                // integrated, and links it to the generated document.
                pAtualizaLinha(false, true, KappsUtils.cAppUtils.sInternalStamp, sChavePesquisa_Bi_Anterior, sChavePesquisa_linha_Anterior, sChavePesquisa, bAfectaStock, out sMsg);
                // A commit error is thrown, so the catch block resets the source lines even though
                // the document was already saved.
                if (sMsg != "") throw new Exception("Docs, erro atualizar linhas: " + sMsg);

                // After the commit, StampDocGer is written once more. For DCO this covers lines of
                // the listed source documents that are integrated but still have an empty
                // StampDocGer. Otherwise it covers every line of the internal stamp, whatever its
                // status.
                string c_qry = "";

                if (sChavePesquisa != "")
                {
                    if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                        c_qry = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + pTextoSql(sChavePesquisa) + "' WHERE StampBO IN(" + pListaTextoSql(KappsUtils.cAppUtils.sInternalStamp) + ") and Integrada = 'S' and StampDocGer = ''";
                    else
                        c_qry = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + pTextoSql(sChavePesquisa) + "' WHERE InternalStampDoc = '" + pTextoSql(KappsUtils.cAppUtils.sInternalStamp) + "'";

                    KappsUtils.cDatabase.ERP_RunQryNoResult(c_qry, out sMsg);
                    if (sMsg != "") throw new Exception("Docs, erro atualizar linhas: " + sMsg);
                }
            }
            catch (Exception ex)
            {
                // Any failure runs the rollback mode for the internal stamp. The exception's
                // message then replaces whatever text the rollback returned.
                sChavePesquisa = "";
                pAtualizaLinha(true, false, KappsUtils.cAppUtils.sInternalStamp, sChavePesquisa_Bi_Anterior, sChavePesquisa_linha_Anterior, sChavePesquisa, bAfectaStock, out sMsg);
                sMsg = ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Processa o ERP de lotes
        /// </summary>
        /// <param name="item_trans_detail"></param>
        /// <param name="item"></param>
        /// <param name="dtLinha"></param>
        /// <param name="flag_tipo"></param>
        /// <param name="dAcumulado2"></param>
        /// <param name="codlote"> Constante lote na Cloud</param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        private static ItemTransactionDetail processa_lotes(ItemTransactionDetail item_trans_detail, Item item, DataRow dtLinha, short flag_tipo, double dAcumulado2, string codlote, out string sMsg)
        {
            sMsg = "";
            try
            {
                // Lot data is filled only when the system uses property items and the item has
                // properties enabled. Otherwise the detail comes back unchanged.
                if (((SystemInfo)((SystemSettings)system_settings.SystemSettings).SystemInfo).UsePropertyItems
                      && item.PropertyEnabled)
                {
                    // codlote must be given once properties apply. The item's first property must
                    // equal it, ignoring case; an item with another first property is left
                    // untouched.
                    if (codlote == "") throw new Exception("Código do lote não está preenchido!");

                    if (item.PropertyID1.Equals(codlote, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Values are reset before the item's property configuration is copied onto
                        // the detail.
                        item_trans_detail.ItemProperties.ResetValues();
                        item_trans_detail.ItemProperties.PropertyID1 = item.PropertyID1;
                        item_trans_detail.ItemProperties.PropertyID2 = item.PropertyID2;
                        item_trans_detail.ItemProperties.PropertyID3 = item.PropertyID3;
                        item_trans_detail.ItemProperties.ControlMode = item.PropertyControlMode;
                        item_trans_detail.ItemProperties.UseExpirationDate = item.PropertyUseExpirationDate;
                        item_trans_detail.ItemProperties.UseProductionDate = item.PropertyUseProductionDate;
                        item_trans_detail.ItemProperties.ExpirationDateControl = item.PropertyExpirationDateControl;
                        item_trans_detail.ItemProperties.MaximumQuantity = item.PropertyMaximumQuantity;
                        item_trans_detail.ItemProperties.UsePriceOnProp1 = item.UsePriceOnProp1;
                        item_trans_detail.ItemProperties.UsePriceOnProp2 = item.UsePriceOnProp2;
                        item_trans_detail.ItemProperties.UsePriceOnProp3 = item.UsePriceOnProp3;
                        item_trans_detail.ItemProperties.ControlType = item.PropertyControlType;

                        // flag_tipo picks the physical quantity: 0 takes the row's Qty, 1 its
                        // Qty2, and any other value the amount passed in dAcumulado2. With flag 2
                        // and dAcumulado2 = 7.5, the quantity is 7.5 whatever the row holds.
                        if (flag_tipo == 0)
                            item_trans_detail.ItemProperties.PhysicalQty = MSSDUtils.cConversions.sysStringToDouble(dtLinha["Qty"].ToString()); //valor unico de qtd a por na linha
                        else if (flag_tipo == 1)
                            item_trans_detail.ItemProperties.PhysicalQty = MSSDUtils.cConversions.sysStringToDouble(dtLinha["Qty2"].ToString()); //valor unico de qtd a por na linha
                        else
                            item_trans_detail.ItemProperties.PhysicalQty = dAcumulado2; //valor unico de qtd a por na linha

                        // The row's Lot column becomes the first property value.
                        item_trans_detail.ItemProperties.PropertyValue1 = dtLinha["Lot"].ToString();

                        // Only flag 1 sets dates: the production date from MovDate plus MovTime,
                        // and the expiration date from the Validade column.
                        if (flag_tipo == 1)
                        {
                            item_trans_detail.ItemProperties.ProductionDate = MSSDUtils.cConversions.sysMSSDateTimeToDateTime(dtLinha["MovDate"].ToString() + dtLinha["MovTime"].ToString());
                            item_trans_detail.ItemProperties.ExpirationDate = MSSDUtils.cConversions.sysMSSDateToDateTime(dtLinha["Validade"].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is kept in sMsg, but the method still throws, wrapped in brackets,
                // so callers receive the error as an exception rather than through sMsg.
                sMsg = ex.Message;
                throw new Exception("Erro Processamento lotes [" + sMsg + "]");
            }
            return item_trans_detail;
        }

        /// <summary>
        /// Cria e processa um campo extra no documento
        /// </summary>
        /// <param name="SER"></param>
        /// <param name="TPD"></param>
        /// <param name="dNumber"></param>
        /// <param name="CabUserField"></param>
        /// <param name="sCabuser"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        public static ExtraField pProcessaCamposExtraDocs(string SER, string TPD, double dNumber, string CabUserField, string sCabuser, out string sMsg)
        {
            sMsg = "";
            // The object is created before the lookup. On any error the method returns null and
            // sets sMsg instead of throwing.
            ExtraField campo_extra = new ExtraFieldClass();
            try
            {
                // The lookup searches the Documents extra fields by name, and 0 means no match.
                // The id comes back as a double; it is cast to short for the configuration lookup
                // and to int for the field id.
                double i64_exfield_id = ((DsoConfExtraFields)((DSOFactory)dl_settings.DSOCache).ConfExtraFieldsProvider).FindExtraField(sCabuser, "Documents");
                if (i64_exfield_id == 0)
                    throw new Exception(string.Format("O campo extra {0} dos documentos não existe no ERP.", sCabuser));

                ConfExtraFields CEF = ((DsoConfExtraFields)((DSOFactory)dl_settings.DSOCache).ConfExtraFieldsProvider).GetConfExtraField((short)i64_exfield_id);

                // The field is tied to one document by type, series and number. pDocumentos passes
                // the number already set on the transaction.
                campo_extra.TransDocument = TPD;
                campo_extra.TransSerial = SER;
                campo_extra.TransDocNumber = dNumber;
                campo_extra.ExtraFieldID = (int)i64_exfield_id;

                // Each answer type flagged in the configuration is filled from the same text. A
                // number field converts it with sysStringToInt. A date field parses it with
                // DateTime.Parse under the current culture, where unreadable text throws and the
                // method returns null.
                if (CEF.TextField)
                    campo_extra.TextAnswer = CabUserField;
                if (CEF.NumberField)
                    campo_extra.NumberAnswer = MSSDUtils.cConversions.sysStringToInt(CabUserField);
                if (CEF.DataField)
                    campo_extra.DateAnswer = DateTime.Parse(CabUserField);

                // The boolean and memo answers are set to false and empty whatever the field type.
                campo_extra.BooleanAnswer = false;
                campo_extra.MemoAnswer = "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                return null;
            }
            return campo_extra;
        }

        /// <summary>
        /// Atualiza determinada linha do documento
        /// Notar que se baseia nas constantes StampBi e StampLinha
        /// </summary>
        /// <param name="bRoolback"></param>
        /// <param name="bCommit"></param>
        /// <param name="sChave"></param>
        /// <param name="StampBi"></param>
        /// <param name="StampLin"></param>
        /// <param name="StampDocGer"></param>
        /// <param name="sMSG"></param>
        public static void pAtualizaLinha(Boolean bRoolback, Boolean bCommit, string sChave, string StampBi, string StampLin, string StampDocGer, out string sMSG)
        {
            // Forwards to the full overload with bnew set to false.
            pAtualizaLinha(bRoolback, bCommit, sChave, StampBI, StampLinha, StampDocGer, false, out sMSG);
        }

        /// <summary>
        /// Atualiza determinada linha do documento
        /// </summary>
        /// <param name="bRoolback"></param>
        /// <param name="bCommit"></param>
        /// <param name="sChave"> StampBo da linha; no commit e na rollback dos DCO, a lista de StampBo separada por vírgulas</param>
        /// <param name="StampBi">Campo StampBi na Cloud</param>
        /// <param name="StampLin">Campo StampLin</param>
        /// <param name="StampDocGer"></param>
        /// <param name="sMSG"></param>
        public static void pAtualizaLinha(Boolean bRoolback, Boolean bCommit, string sChave, string StampBi, string StampLin, string StampDocGer, bool bnew, out string sMSG)
        {
            string c_qryAct = "";
            sMSG = "";
            DateTime dt = DateTime.Now;
            // The integration date and time come from the current clock, cut to their first 8 and
            // 6 characters. They are written only when a single line is marked.
            string sDataint = MSSDUtils.cStrings.sysLeft(MSSDUtils.cConversions.sysDateToStringStamp(dt, false), 8);
            string sHoraint = MSSDUtils.cStrings.sysLeft(MSSDUtils.cConversions.sysTimeToMSSTime(dt, false, false), 6);

            // There are three modes, checked in order: commit wins over rollback, and with neither
            // flag set one line is marked integrated.
            if (bCommit == true)
            {
                // Commit closes only lines still open ('A'), setting Status 'F', Integrada 'S' and
                // the generated reference. For DCO the lines are chosen by the StampBo list in
                // sChave; otherwise by cAppUtils.sInternalStamp, and sChave is ignored.
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                    c_qryAct = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + pTextoSql(StampDocGer) + "', Status = 'F'" + ", Integrada = 'S' WHERE StampBo IN(" + pListaTextoSql(sChave) + ") AND Status = 'A'";
                else
                    c_qryAct = "UPDATE u_KApps_DossierLin SET StampDocGer = '" + pTextoSql(StampDocGer) + "', Status = 'F'" + ", Integrada = 'S' WHERE InternalStampDoc = '" + pTextoSql(KappsUtils.cAppUtils.sInternalStamp) + "' AND Status = 'A'";
            }
            else
                if (bRoolback == true)
                {
                    // Rollback reopens lines: status back to 'A', Integrada 'N', and the reference
                    // and integration date and time cleared. Lines with status 'X' are left as
                    // they are, and the same DCO or internal-stamp choice applies.
                    if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                        c_qryAct = "UPDATE u_KApps_DossierLin SET StampDocGer = '', Status = 'A', Integrada = 'N', DataIntegracao = '', HoraIntegracao = '' WHERE StampBo IN(" + pListaTextoSql(sChave) + ") AND Status <> 'X'";
                    else
                        c_qryAct = "UPDATE u_KApps_DossierLin SET StampDocGer = '', Status = 'A', Integrada = 'N', DataIntegracao = '', HoraIntegracao = '' WHERE InternalStampDoc = '" + pTextoSql(KappsUtils.cAppUtils.sInternalStamp) + "' AND Status <> 'X'";
                }
                else  //Integrada A (marca linha como integrada com sucesso) no campo integrada o S quer dizer que a integração foi bem sucedida
                    if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO")
                    {
                        // For DCO, one line is matched by sChave as StampBo together with StampBI
                        // and StampLin. StampDocGer is not written in this mode.
                        if (!bnew)
                            c_qryAct = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sDataint + "', HoraIntegracao = '" + sHoraint + "' WHERE StampBo = '" + pTextoSql(sChave) + "' AND StampBI = '" + pTextoSql(StampBi) + "' AND StampLin = '" + pTextoSql(StampLin) + "' AND Status <> 'X'";
                        else
                            c_qryAct = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sDataint + "', HoraIntegracao = '" + sHoraint + "' WHERE StampBo = '" + pTextoSql(sChave) + "' AND StampBI = '" + pTextoSql(StampBi) + "' AND StampLin = '" + pTextoSql(StampLin) + "' AND Status <> 'X'";
                    }
                    else
                        c_qryAct = "UPDATE u_KApps_DossierLin SET Integrada = 'S', DataIntegracao = '" + sDataint + "', HoraIntegracao = '" + sHoraint + "' WHERE InternalStampDoc = '" + pTextoSql(KappsUtils.cAppUtils.sInternalStamp) + "' AND StampBI = '" + pTextoSql(StampBi) + "' AND StampLin = '" + pTextoSql(StampLin) + "' AND Status <> 'X'";

            // The statement runs once. Any database error comes back through sMSG, which stays
            // empty on success.
            KappsUtils.cDatabase.ERP_RunQryNoResult(c_qryAct, out sMSG);
        }

        /// <summary>
        /// Prepara um valor de texto para ser usado entre plicas numa instrução SQL
        /// </summary>
        /// <param name="sValor"></param>
        /// <returns></returns>
        private static string pTextoSql(string sValor)
        {
            // Null becomes empty and each single quote is doubled, so d'água becomes d''água. The
            // caller adds the surrounding quotes.
            return sValor == null ? "" : sValor.Replace("'", "''");
        }

        /// <summary>
        /// Prepara uma lista de valores separados por vírgulas para ser usada numa cláusula IN de uma instrução SQL
        /// </summary>
        /// <param name="sLista"></param>
        /// <returns></returns>
        private static string pListaTextoSql(string sLista)
        {
            // Splits a comma-separated list into values and returns them quoted and escaped for an
            // IN clause. The input a, 'b,c', 'x''y' gives 'a','b,c','x''y'.
            List<string> valores = new List<string>();
            StringBuilder atual = new StringBuilder();
            // bAspas tracks whether the scan is inside a quoted value. Inside one, commas and
            // spaces are kept; outside, spaces are dropped and a comma ends the value.
            bool bAspas = false;
            string s = sLista ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Inside quotes, a doubled quote yields one literal quote and skips the second.
                // Any other quote opens or closes the quoted part and is not copied.
                if (c == '\'')
                {
                    if (bAspas && i + 1 < s.Length && s[i + 1] == '\'') { atual.Append('\''); i++; }
                    else bAspas = !bAspas;
                }
                else if (!bAspas && c == ',') { valores.Add(atual.ToString()); atual.Clear(); }
                else if (bAspas || !char.IsWhiteSpace(c)) atual.Append(c);
            }
            // The last value is added after the loop. So an empty or null list gives one empty
            // value, '', and a trailing comma gives an empty last value.
            valores.Add(atual.ToString());
            // Each value is escaped again by pTextoSql, so a quote read from the list comes out
            // doubled.
            return "'" + string.Join("','", valores.ConvertAll(pTextoSql)) + "'";
        }
    }
}
