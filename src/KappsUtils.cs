using System;
using Npgsql;

namespace KappsUtils
{
    /// <summary>
    /// Parâmetros da aplicação que chama a biblioteca, preenchidos antes de cada chamada
    /// </summary>
    public static class cAppUtils
    {
        public static string CODIGO_EMPRESA = "";
        // 1 abre a gestão, qualquer outro valor a farmácia
        public static int iPlataforma = 1;
        public static string sTipoDoc = "";
        public static string sSeccao = "";
        // Tipo do documento de origem; "DCO" identifica as linhas pelo StampBo
        public static string sDocTipo = "";
        // InternalStampDoc da origem ou, para DCO, a lista de StampBo separada por vírgulas
        public static string sInternalStamp = "";
    }

    /// <summary>
    /// Acesso à base de dados do ERP
    /// </summary>
    public static class cDatabase
    {
        // String de ligação à base de dados do ERP (PostgreSQL), preenchida pela aplicação
        public static string sLigacaoERP = "";

        /// <summary>
        /// Executa uma instrução SQL que não devolve linhas
        /// </summary>
        /// <param name="sQry"></param>
        /// <param name="sMsg"> Vazio ou a mensagem do erro</param>
        public static void ERP_RunQryNoResult(string sQry, out string sMsg)
        {
            sMsg = "";
            try
            {
                using (NpgsqlConnection ligacao = new NpgsqlConnection(sLigacaoERP))
                {
                    ligacao.Open();
                    using (NpgsqlCommand comando = new NpgsqlCommand(sQry, ligacao))
                        comando.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
        }
    }
}
