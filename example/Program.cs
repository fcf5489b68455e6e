// O papel da aplicação de armazém: grava linhas de um documento de origem em u_KApps_DossierLin, lê-as para
// uma DataTable e integra-as num documento de venda do ERP.
using System;
using System.Data;
using KappsUtils;
using Npgsql;
using S50cBL18;
using S50cBO18;
using S50cCore18;
using Integ = Sage50c.Sage50c;

string sMsg;
cAppUtils.CODIGO_EMPRESA = "DEMO";
cAppUtils.iPlataforma = 1;
cAppUtils.sTipoDoc = "FT";
cAppUtils.sSeccao = "EXT";
cAppUtils.sDocTipo = "DOS";
// Each run gets a new stamp from the current second, so Ler reads back only this run's rows. Two
// runs started in the same second would share a stamp and read each other's rows.
cAppUtils.sInternalStamp = "EX" + DateTime.Now.ToString("yyyyMMddHHmmss");
cDatabase.sLigacaoERP = Environment.GetEnvironmentVariable("KAPPS_ERP_DB") ?? "Host=localhost;Username=kapps;Password=kapps;Database=kapps_erp";

// If the API cannot start, the program exits with code 1 before it writes anything to the
// database.
if (!Integ.pInitAPI(out sMsg))
{
    Console.WriteLine("pInitAPI: " + sMsg);
    return 1;
}
// The outputs and sMsg are only printed. A failure here does not stop the run.
Integ.pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bCompras, out bool bStock, out sMsg);
Console.WriteLine($"Documento {cAppUtils.sTipoDoc}: tipo {sCFType}, vendas {bVendas}, compras {bCompras}, stock {bStock} {sMsg}");

using NpgsqlConnection ligacao = new NpgsqlConnection(cDatabase.sLigacaoERP);
// This one connection serves the inserts and both Ler calls. The using declaration disposes it
// when the program returns.
ligacao.Open();
// Duas linhas com a mesma chave (agrupam) e uma terceira noutro armazém
var linhas = new[] { ("1", 2.0), ("1", 3.0), ("2", 4.0) };
// StampLin becomes the stamp plus "-0", "-1" and "-2". Ler's ORDER BY StampLin therefore returns
// the rows in insert order. That holds only while there are fewer than ten rows, since "-10" sorts
// before "-2".
for (int i = 0; i < linhas.Length; i++)
{
    using NpgsqlCommand inserir = new NpgsqlCommand("INSERT INTO u_KApps_DossierLin (StampLin, StampBo, StampBi, InternalStampDoc, EntityType, EntityNumber, MovDate, MovTime, Ref, Warehouse, Qty, QtyUM) " +
        "VALUES (@lin, @doc, 'BI1', @doc, 'C', '1', @data, @hora, 'PARAFUSO', @armazem, @qty, 'UN')", ligacao);
    inserir.Parameters.AddWithValue("lin", cAppUtils.sInternalStamp + "-" + i);
    inserir.Parameters.AddWithValue("doc", cAppUtils.sInternalStamp);
    // The date and time are stored as text in the yyyyMMdd and HHmmss layouts that cConversions
    // parses back.
    inserir.Parameters.AddWithValue("data", DateTime.Now.ToString("yyyyMMdd"));
    inserir.Parameters.AddWithValue("hora", DateTime.Now.ToString("HHmmss"));
    inserir.Parameters.AddWithValue("armazem", linhas[i].Item1);
    inserir.Parameters.AddWithValue("qty", linhas[i].Item2);
    inserir.ExecuteNonQuery();
}

// This local function captures ligacao and fills a new DataTable on each call. The second call
// therefore shows whatever was written to the rows between the two calls.
DataTable Ler()
{
    DataTable dt = new DataTable();
    using NpgsqlCommand ler = new NpgsqlCommand("SELECT * FROM u_KApps_DossierLin WHERE InternalStampDoc = @doc ORDER BY StampLin", ligacao);
    ler.Parameters.AddWithValue("doc", cAppUtils.sInternalStamp);
    new NpgsqlDataAdapter(ler).Fill(dt);
    return dt;
}

// This result alone decides the exit code returned at the end.
bool bIntegrou = Integ.pDocumentos(Ler(), "", "", "", "EUR", "LOTE", "", out sMsg);
Console.WriteLine($"pDocumentos: {bIntegrou} {sMsg}");

short iConf = 0;
bool bParam = false, bGravou = false;
// This reads the last number of document sTipoDoc in series sSeccao and treats it as the document
// just integrated. If another document of that series was saved later, that one is shown instead.
double dNumero = new S50cDL18.GlobalSettingsClass().DSOCache.DocumentProvider.GetLastDocNumber(DocumentTypeEnum.igDocSales, cAppUtils.sSeccao, cAppUtils.sTipoDoc, ref iConf);
BSOItemTransaction documento = new BSOItemTransactionClass();
// This returns false when no document exists under that number, for example when the last number
// is 0. In that case no lines are printed.
if (documento.LoadItemTransaction(DocumentTypeEnum.igDocSales, cAppUtils.sSeccao, cAppUtils.sTipoDoc, dNumero, ref bParam, ref bGravou))
{
    Console.WriteLine($"Documento gravado {cAppUtils.sTipoDoc} {cAppUtils.sSeccao}/{dNumero}:");
    foreach (ItemTransactionDetail linha in documento.Transaction.Details)
        Console.WriteLine($"  linha {linha.LineID}: {linha.ItemID} {linha.Quantity} {linha.UnitOfSaleID} armazém {linha.WarehouseID}");
}

foreach (DataRow linha in Ler().Rows)
    Console.WriteLine($"{linha["StampLin"]}: Status {linha["Status"]}, Integrada {linha["Integrada"]}, StampDocGer {linha["StampDocGer"]}");

Integ.pDisposeAPI();
return bIntegrou ? 0 : 1;
