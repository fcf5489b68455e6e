using System;
using System.Data;

using S50cBO18;

namespace Sage50c
{
    public partial class Sage50c
    {
        /// <summary>
        /// Preenche a linha do documento com o artigo, a quantidade e os lotes
        /// </summary>
        /// <param name="item"></param>
        /// <param name="trans"></param>
        /// <param name="trans_detail"> Linha a preencher</param>
        /// <param name="cust"></param>
        /// <param name="dtLinha"> Linha de u_KApps_DossierLin</param>
        /// <param name="dQuantidade"> Quantidade acumulada da linha</param>
        /// <param name="dQuantidade2"> Segunda quantidade acumulada da linha</param>
        /// <param name="sMoeda"></param>
        /// <param name="iNumLinhas"> Número da linha no documento</param>
        /// <param name="sCodLote"> Equivale ao puupropriedade1 do ERP</param>
        /// <param name="sEstadoFecho"></param>
        /// <param name="sMsg"></param>
        /// <returns></returns>
        private static ItemTransactionDetail pLinhasDoc(Item item, ItemTransaction trans, ItemTransactionDetail trans_detail, Customer cust, DataRow dtLinha, double dQuantidade, double dQuantidade2, string sMoeda, int iNumLinhas, string sCodLote, string sEstadoFecho, out string sMsg)
        {
            sMsg = "";
            try
            {
                if (item == null)
                    throw new Exception(string.Format("O artigo {0} não existe no ERP", dtLinha["Ref"]));

                // Os stamps da linha ficam para o pAtualizaLinha de sete parâmetros
                StampBI = dtLinha["StampBi"].ToString();
                StampLinha = dtLinha["StampLin"].ToString();

                pPreencheLinha(trans_detail, item, trans, dtLinha, iNumLinhas, dQuantidade, dtLinha["QtyUM"].ToString());
                processa_lotes(trans_detail, item, dtLinha, 2, dQuantidade, sCodLote, out sMsg);

                // Nos DCO a segunda quantidade é uma segunda linha do mesmo artigo
                if (KappsUtils.cAppUtils.sDocTipo.ToUpper() == "DCO" && dQuantidade2 != 0)
                {
                    itemtransdetailQuant = new ItemTransactionDetailClass();
                    pPreencheLinha(itemtransdetailQuant, item, trans, dtLinha, iNumLinhas + 1, dQuantidade2, dtLinha["Qty2UM"].ToString());
                    processa_lotes(itemtransdetailQuant, item, dtLinha, 1, dQuantidade2, sCodLote, out sMsg);
                }
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
            }
            return trans_detail;
        }

        /// <summary>
        /// Preenche o artigo, a quantidade, a unidade, os armazéns, o número de série e a moeda de uma linha
        /// </summary>
        private static void pPreencheLinha(ItemTransactionDetail trans_detail, Item item, ItemTransaction trans, DataRow dtLinha, int iNumLinha, double dQuantidade, string sUnidade)
        {
            trans_detail.LineID = iNumLinha;
            trans_detail.ItemID = item.ItemID;
            trans_detail.Description = item.Description;
            trans_detail.Quantity = dQuantidade;
            trans_detail.UnitOfSaleID = sUnidade;
            trans_detail.WarehouseID = dtLinha["Warehouse"].ToString();
            trans_detail.DestinationWarehouseID = dtLinha["WarehouseOut"].ToString();
            trans_detail.SerialNumber = dtLinha["Serial"].ToString();
            trans_detail.BaseCurrency = trans.BaseCurrency;
        }
    }
}
