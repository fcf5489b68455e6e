/*
 * Integration tests for the Sage50c wrapper, run against a PostgreSQL database and the ERP company
 * DEMO. Each test gets a fresh instance, so the constructor resets the static cAppUtils settings
 * and starts the API before every test, and Dispose stops it afterwards. Tests write rows to
 * u_KApps_DossierLin through Inserir and Executar, pass them to pDocumentos via Integrar, then
 * reload the last saved ERP document with Gravado. They check the Status, Integrada and
 * StampDocGer columns with AssertEstado. Tests that change cAppUtils rely on the next constructor
 * to restore it.
 */
using System;
using System.Data;
using KappsUtils;
using Npgsql;
using S50cBL18;
using S50cBO18;
using S50cCore18;
using Xunit;
using Integ = Sage50c.Sage50c;

// Os testes partilham o estado estático da biblioteca: ficam todos nesta classe, que o xunit corre em série.
public class TestesIntegracao : IDisposable
{
    /// <summary>
    /// The first 16 of the 32 hex digits of a new GUID, unique per test. It fills InternalStampDoc,
    /// the default StampBo and the StampLin prefix, so Linhas only sees this test's rows.
    /// </summary>
    private readonly string sDoc = Guid.NewGuid().ToString("N").Substring(0, 16);

    /// <summary>
    /// Runs before every test and restores every static that some test changes: sTipoDoc, sSeccao,
    /// sDocTipo and sInternalStamp.
    /// </summary>
    public TestesIntegracao()
    {
        cAppUtils.CODIGO_EMPRESA = "DEMO";
        cAppUtils.iPlataforma = 1;
        cAppUtils.sTipoDoc = "FT";
        cAppUtils.sSeccao = "EXT";
        cAppUtils.sDocTipo = "DOS";
        cAppUtils.sInternalStamp = sDoc;
        // The KAPPS_ERP_DB environment variable overrides the local connection string.
        cDatabase.sLigacaoERP = Environment.GetEnvironmentVariable("KAPPS_ERP_DB") ?? "Host=localhost;Username=kapps;Password=kapps;Database=kapps_erp";
        Assert.True(Integ.pInitAPI(out string sMsg), sMsg);
    }

    /// <summary>
    /// pDisposeAPI_para_so_depois_de_arrancar shows a repeated call raises no further APIStopped,
    /// so tests that already stopped the API can still be disposed.
    /// </summary>
    public void Dispose() => Integ.pDisposeAPI();

    /// <summary>
    /// Fixed values are customer number 1, date 20261201 at 093000, validity 20271231, and units UN
    /// for Qty and KG for Qty2. The default StampLin is sDoc plus a two-digit index, e.g. iLin 3
    /// gives sDoc + "03", so Linhas returns rows in iLin order.
    /// </summary>
    private void Inserir(int iLin, string sRef, double dQty, string sBo = null, string sBi = "BI1", string sLot = "", string sArmazem = "1",
        double dQty2 = 0, string sEntidade = "C", string sCab1 = "", string sStatus = "A", string sLin = null)
    {
        Executar("INSERT INTO u_KApps_DossierLin (StampLin, StampBo, StampBi, InternalStampDoc, EntityType, EntityNumber, MovDate, MovTime, Ref, Lot, " +
            "Validade, Warehouse, Qty, QtyUM, Qty2, Qty2UM, CabUserField1, Status) VALUES (@p0, @p1, @p2, @p3, @p4, '1', '20261201', '093000', @p5, @p6, " +
            "'20271231', @p7, @p8, 'UN', @p9, 'KG', @p10, @p11)", sLin ?? sDoc + iLin.ToString("00"), sBo ?? sDoc, sBi, sDoc, sEntidade, sRef, sLot, sArmazem, dQty, dQty2, sCab1, sStatus);
    }

    private static DataTable Executar(string sSql, params object[] valores)
    {
        using NpgsqlConnection ligacao = new NpgsqlConnection(cDatabase.sLigacaoERP);
        using NpgsqlCommand comando = new NpgsqlCommand(sSql, ligacao);
        for (int i = 0; i < valores.Length; i++)
            comando.Parameters.AddWithValue("p" + i, valores[i]);
        DataTable dt = new DataTable();
        new NpgsqlDataAdapter(comando).Fill(dt);
        return dt;
    }

    private DataTable Linhas() => Executar("SELECT * FROM u_KApps_DossierLin WHERE InternalStampDoc = @p0 ORDER BY StampLin", sDoc);

    /// <summary>
    /// Only the lot code varies; the extra-field name is fixed to OBS and the currency to EUR.
    /// </summary>
    private static bool Integrar(DataTable dt, string sCodLote, out string sMsg) => Integ.pDocumentos(dt, "OBS", "", "", "EUR", sCodLote, "", out sMsg);

    // O último documento gravado no ERP para o documento e série configurados
    private static ItemTransaction Gravado(DocumentTypeEnum eTipo, out double dNumero)
    {
        // iConf, b1 and b2 exist only to satisfy the ref parameters; their results are ignored.
        short iConf = 0;
        bool b1 = false, b2 = false;
        // Takes the highest number for the configured series and document type. The test assumes
        // nothing else saved a document there in between.
        dNumero = new S50cDL18.GlobalSettingsClass().DSOCache.DocumentProvider.GetLastDocNumber(eTipo, cAppUtils.sSeccao, cAppUtils.sTipoDoc, ref iConf);
        BSOItemTransaction bso = new BSOItemTransactionClass();
        Assert.True(bso.LoadItemTransaction(eTipo, cAppUtils.sSeccao, cAppUtils.sTipoDoc, dNumero, ref b1, ref b2));
        return bso.Transaction;
    }

    // Estado das primeiras iLinhas linhas (todas por omissão)
    private static void AssertEstado(DataTable dt, string sStatus, string sIntegrada, string sStampDocGer, int iLinhas = int.MaxValue)
    {
        // Math.Min keeps the index within the table, so the default checks every row; with iLinhas
        // 2 and three rows only rows 0 and 1 are checked. Comparing a tuple reports all three
        // columns in one failure.
        for (int i = 0; i < Math.Min(iLinhas, dt.Rows.Count); i++)
            Assert.Equal((sStatus, sIntegrada, sStampDocGer), (dt.Rows[i]["Status"].ToString(), dt.Rows[i]["Integrada"].ToString(), dt.Rows[i]["StampDocGer"].ToString()));
    }

    [Fact]
    public void pInitAPI_recusa_empresa_vazia_e_desconhecida_e_arranca_a_demo()
    {
        // The constructor already started the API, so it is stopped first to test a fresh start.
        Integ.pDisposeAPI();
        cAppUtils.CODIGO_EMPRESA = "";
        Assert.False(Integ.pInitAPI(out string sMsg));
        Assert.Equal("O Parâmetro código da empresa não foi preenchido!", sMsg);

        cAppUtils.CODIGO_EMPRESA = "NAOHA";
        Assert.False(Integ.pInitAPI(out sMsg));
        Assert.Contains("NAOHA", sMsg);

        // Counts APIStarted to show that the two failed starts raised nothing and the successful
        // one raised it once.
        int iArranques = 0;
        EventHandler contar = (o, e) => iArranques++;
        Integ.APIStarted += contar;
        cAppUtils.CODIGO_EMPRESA = "DEMO";
        Assert.True(Integ.pInitAPI(out sMsg), sMsg);
        Integ.APIStarted -= contar;
        Assert.Equal(1, iArranques);
    }

    [Fact]
    public void pDisposeAPI_para_so_depois_de_arrancar()
    {
        int iParagens = 0;
        EventHandler contar = (o, e) => iParagens++;
        Integ.APIStopped += contar;
        // The constructor started the API, so only the first of these two calls should raise
        // APIStopped.
        Integ.pDisposeAPI();
        Integ.pDisposeAPI();
        Integ.APIStopped -= contar;
        Assert.Equal(1, iParagens);
    }

    /// <summary>
    /// FT maps to a customer sale, VFA to a supplier purchase and FP to a stock-only document, with
    /// an empty message each time.
    /// </summary>
    [Theory]
    [InlineData("FT", "C", true, false, false)]
    [InlineData("VFA", "F", false, true, false)]
    [InlineData("FP", "S", false, false, true)]
    public void pTipoDocIntegrar_diz_o_que_o_documento_faz(string sTipoDoc, string sEsperado, bool bVendasEsperado, bool bComprasEsperado, bool bStockEsperado)
    {
        cAppUtils.sTipoDoc = sTipoDoc;
        Integ.pTipoDocIntegrar(out string sCFType, out bool bVendas, out bool bCompras, out bool bStock, out string sMsg);
        Assert.Equal((sEsperado, bVendasEsperado, bComprasEsperado, bStockEsperado, ""), (sCFType, bVendas, bCompras, bStock, sMsg));
    }

    [Fact]
    public void pProcessaCamposExtraDocs_responde_pelo_tipo_do_campo()
    {
        // One lookup answers through TextAnswer, NumberAnswer or DateAnswer depending on the
        // field; an unknown field gives null and a message.
        Assert.Equal("Urgente", Integ.pProcessaCamposExtraDocs("EXT", "FT", 7, "Urgente", "OBS", out string sMsg).TextAnswer);
        Assert.Equal(12, Integ.pProcessaCamposExtraDocs("EXT", "FT", 7, "12", "VOLUMES", out sMsg).NumberAnswer);
        Assert.Equal(new DateTime(2026, 12, 1), Integ.pProcessaCamposExtraDocs("EXT", "FT", 7, "2026-12-01", "ENTREGA", out sMsg).DateAnswer);
        Assert.Null(Integ.pProcessaCamposExtraDocs("EXT", "FT", 7, "x", "NAOHA", out sMsg));
        Assert.Equal("O campo extra NAOHA dos documentos não existe no ERP.", sMsg);
    }

    [Fact]
    public void pAtualizaLinha_marca_fecha_e_repoe_as_linhas()
    {
        // The quote in this StampLin checks that stamps containing quotes still match.
        Inserir(1, "PARAFUSO", 1, sLin: sDoc + "'1");
        Inserir(2, "PARAFUSO", 1);
        Inserir(3, "PARAFUSO", 1, sStatus: "X");

        // With a line stamp, only that line gets Integrada S and today's date; row 1 stays N.
        Integ.pAtualizaLinha(false, false, sDoc, "BI1", sDoc + "'1", "", false, out string sMsg);
        Assert.Equal("", sMsg);
        DataTable dt = Linhas();
        Assert.Equal(("S", DateTime.Now.ToString("yyyyMMdd")), (dt.Rows[0]["Integrada"].ToString(), dt.Rows[0]["DataIntegracao"].ToString()));
        Assert.Equal("N", dt.Rows[1]["Integrada"].ToString());

        // The second flag closes the document: every non-X line gets status F, S and the generated
        // stamp, while the X line keeps X and N.
        Integ.pAtualizaLinha(false, true, sDoc, "", "", "FT EXT/'9", false, out sMsg);
        dt = Linhas();
        AssertEstado(dt, "F", "S", "FT EXT/'9", 2);
        Assert.Equal(("X", "N"), (dt.Rows[2]["Status"].ToString(), dt.Rows[2]["Integrada"].ToString()));

        // The first flag reverts the lines to A and N, clearing the stamp and the integration date
        // and time.
        Integ.pAtualizaLinha(true, false, sDoc, "", "", "", false, out sMsg);
        dt = Linhas();
        AssertEstado(dt, "A", "N", "", 2);
        Assert.Equal(("", ""), (dt.Rows[0]["DataIntegracao"].ToString(), dt.Rows[0]["HoraIntegracao"].ToString()));
    }

    [Fact]
    public void pDocumentos_integra_venda_agrupada_e_marca_as_linhas()
    {
        // Rows 1 and 2 share item and warehouse and merge into one line of 5; row 3, in warehouse
        // 2, stays a separate line of 4. CabUserField1 becomes the single OBS extra field.
        Inserir(1, "PARAFUSO", 2, sCab1: "Urgente");
        Inserir(2, "PARAFUSO", 3, sCab1: "Urgente");
        Inserir(3, "PARAFUSO", 4, sArmazem: "2");

        Assert.True(Integrar(Linhas(), "LOTE", out string sMsg), sMsg);

        ItemTransaction doc = Gravado(DocumentTypeEnum.igDocSales, out double dNumero);
        Assert.Equal(new[] { (1, "PARAFUSO", 5.0, "1"), (2, "PARAFUSO", 4.0, "2") },
            doc.Details.ConvertAll(l => (l.LineID, l.ItemID, l.Quantity, l.WarehouseID)));
        Assert.Equal((1, "Urgente"), (doc.ExtraFieldList.Count, doc.ExtraFieldList[1].TextAnswer));
        AssertEstado(Linhas(), "F", "S", "FT EXT/" + dNumero);
    }

    [Fact]
    public void pDocumentos_integra_compra_do_fornecedor()
    {
        // VFA with a supplier row (EntityType F) must give a purchase document.
        cAppUtils.sTipoDoc = "VFA";
        Inserir(1, "PARAFUSO", 6, sEntidade: "F");

        Assert.True(Integrar(Linhas(), "LOTE", out string sMsg), sMsg);

        Assert.Equal(6, Gravado(DocumentTypeEnum.igDocPurchase, out double dNumero).Details[0].Quantity);
        AssertEstado(Linhas(), "F", "S", "VFA EXT/" + dNumero);
    }

    [Fact]
    public void pDocumentos_recusa_o_que_nao_pode_integrar()
    {
        Inserir(1, "PARAFUSO", 1);
        // Each rejection below changes one setting and restores it before the next, so only the
        // step under test fails.
        Assert.False(Integrar(new DataTable(), "LOTE", out string sMsg));
        Assert.Equal("Documento sem linhas", sMsg);

        cAppUtils.sSeccao = "INT";
        Assert.False(Integrar(Linhas(), "LOTE", out sMsg));
        Assert.Equal("A série INT não está configurada para ser externa", sMsg);
        cAppUtils.sSeccao = "EXT";

        cAppUtils.sTipoDoc = "FP";
        Assert.False(Integrar(Linhas(), "LOTE", out sMsg));
        Assert.Equal("O documento FP não é de compra/venda", sMsg);
        cAppUtils.sTipoDoc = "FT";

        // An empty extra-field name with USD fails on the currency check.
        Assert.False(Integ.pDocumentos(Linhas(), "", "", "", "USD", "LOTE", "", out sMsg));
        Assert.Equal("O parâmetro da moeda não foi preenchido corretamente!", sMsg);

        DataTable dt = Linhas();
        // Entity number 2 fails with the message about the salesperson.
        dt.Rows[0]["EntityNumber"] = "2";
        Assert.False(Integrar(dt, "LOTE", out sMsg));
        Assert.Equal("O Vendedor não existe no ERP!", sMsg);

        dt = Linhas();
        dt.Rows[0]["CabUserField1"] = "x";
        Assert.False(Integ.pDocumentos(dt, "NAOHA", "", "", "EUR", "LOTE", "", out sMsg));
        Assert.Equal("Erro processamento dos campos extra: O campo extra NAOHA dos documentos não existe no ERP.", sMsg);
    }

    [Fact]
    public void pDocumentos_erro_repoe_as_linhas_e_guarda_os_stamps_da_ultima_linha()
    {
        Inserir(1, "PARAFUSO", 1);
        Inserir(2, "NAOHA", 1);

        // The unknown item on row 2 fails the whole document and every row reverts to A and N.
        Assert.False(Integrar(Linhas(), "LOTE", out string sMsg));
        Assert.Equal("Erro processamento das linhas nas vendas: O artigo NAOHA não existe no ERP", sMsg);
        AssertEstado(Linhas(), "A", "N", "");

        // O pAtualizaLinha de sete parâmetros marca a linha cujos stamps o pLinhasDoc guardou
        Integ.pAtualizaLinha(false, false, sDoc, "", "", "", out sMsg);
        // The test expects the overload without the last flag to mark row 0 only, leaving the
        // failed row at N.
        DataTable dt = Linhas();
        Assert.Equal(("S", "N"), (dt.Rows[0]["Integrada"].ToString(), dt.Rows[1]["Integrada"].ToString()));
    }

    [Fact]
    public void pDocumentos_preenche_o_lote_e_recusa_artigo_de_lote_sem_codigo()
    {
        Inserir(1, "TINTA", 1, sLot: "L1");
        Inserir(2, "TINTA", 2, sLot: "L1");

        // Two TINTA rows with lot L1 merge into one line of 3. The lot code passed as lowercase
        // lote comes back as LOTE.
        Assert.True(Integrar(Linhas(), "lote", out string sMsg), sMsg);
        ItemProperties lote = Gravado(DocumentTypeEnum.igDocSales, out _).Details[0].ItemProperties;
        Assert.Equal(("LOTE", "L1", 3.0), (lote.PropertyID1, lote.PropertyValue1, lote.PhysicalQty));

        Integ.pAtualizaLinha(true, false, sDoc, "", "", "", false, out sMsg);
        // After reverting the rows, an empty lot code is refused for a lot item and the rows stay
        // reverted.
        Assert.False(Integrar(Linhas(), "", out sMsg));
        Assert.Contains("Código do lote não está preenchido!", sMsg);
        AssertEstado(Linhas(), "A", "N", "");
    }

    [Fact]
    public void pDocumentos_DCO_junta_a_segunda_quantidade_e_marca_todas_as_origens()
    {
        cAppUtils.sDocTipo = "DCO";
        // DCO takes several origin stamps joined by ", ", one per StampBo used below.
        cAppUtils.sInternalStamp = sDoc + "A, " + sDoc + "B";
        Inserir(1, "PARAFUSO", 1, sBo: sDoc + "A");
        Inserir(2, "TINTA", 2, sBo: sDoc + "B", sLot: "L1", dQty2: 4);

        // O ERP recusa a linha de quantidade 0 da segunda origem e as linhas das duas origens são repostas
        DataTable dt = Linhas();
        // Only the in-memory copy changes. The second Integrar rereads the stored quantities and
        // so succeeds.
        dt.Rows[1]["Qty"] = 0;
        Assert.False(Integrar(dt, "LOTE", out string sMsg));
        AssertEstado(Linhas(), "A", "N", "");

        Assert.True(Integrar(Linhas(), "LOTE", out sMsg), sMsg);

        ItemTransaction doc = Gravado(DocumentTypeEnum.igDocSales, out double dNumero);
        // Qty2 of 4 in KG adds a third line after the UN line of 2. It carries the lot quantity 4
        // and the row's 20271231 validity as the expiry.
        Assert.Equal(new[] { (1, "PARAFUSO", 1.0, "UN"), (2, "TINTA", 2.0, "UN"), (3, "TINTA", 4.0, "KG") },
            doc.Details.ConvertAll(l => (l.LineID, l.ItemID, l.Quantity, l.UnitOfSaleID)));
        Assert.Equal((4.0, new DateTime(2027, 12, 31)), (doc.Details[2].ItemProperties.PhysicalQty, doc.Details[2].ItemProperties.ExpirationDate));
        AssertEstado(Linhas(), "F", "S", "FT EXT/" + dNumero);
    }

    [Fact]
    public void pDocumentos_leva_o_aviso_do_ERP_na_mensagem()
    {
        // A quantity of 0 makes the ERP refuse the save, and its warning is appended to the
        // message. The document number in the middle varies, so only the start and end are
        // checked.
        Inserir(1, "PARAFUSO", 0);

        Assert.False(Integrar(Linhas(), "LOTE", out string sMsg));
        Assert.StartsWith("Erro ao integrar o documento FT da série EXT número ", sMsg);
        Assert.EndsWith(", erro: A linha 1 do documento tem quantidade 0", sMsg);
        AssertEstado(Linhas(), "A", "N", "");
    }
}
