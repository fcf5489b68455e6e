using System;
using System.Globalization;

namespace MSSDUtils
{
    /// <summary>
    /// Conversões que não lançam exceções
    /// </summary>
    public static class cConversions
    {
        /// <summary>
        /// Texto para número; vazio ou inválido dá 0
        /// </summary>
        public static double sysStringToDouble(string sValor)
        {
            double dValor;
            if (double.TryParse(sValor, NumberStyles.Any, CultureInfo.CurrentCulture, out dValor))
                return dValor;
            return 0;
        }

        /// <summary>
        /// Texto para inteiro; vazio ou inválido dá 0
        /// </summary>
        public static int sysStringToInt(string sValor)
        {
            int iValor;
            if (int.TryParse(sValor, NumberStyles.Integer, CultureInfo.CurrentCulture, out iValor))
                return iValor;
            return 0;
        }

        /// <summary>
        /// Data "yyyyMMdd" seguida da hora "HHmmss"; sem hora vale a data, inválida dá DateTime.MinValue
        /// </summary>
        public static DateTime sysMSSDateTimeToDateTime(string sDataHora)
        {
            DateTime dt;
            if (DateTime.TryParseExact(sDataHora, new[] { "yyyyMMddHHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Data "yyyyMMdd"; inválida dá DateTime.MinValue
        /// </summary>
        public static DateTime sysMSSDateToDateTime(string sData)
        {
            return sysMSSDateTimeToDateTime(cStrings.sysLeft(sData, 8));
        }

        /// <summary>
        /// Data no formato "yyyyMMdd"
        /// </summary>
        public static string sysDateToStringStamp(DateTime dt, bool bOpcao)
        {
            return dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hora no formato "HHmmss"
        /// </summary>
        public static string sysTimeToMSSTime(DateTime dt, bool bOpcao1, bool bOpcao2)
        {
            return dt.ToString("HHmmss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Funções de texto
    /// </summary>
    public static class cStrings
    {
        /// <summary>
        /// Os primeiros iTamanho caracteres, ou o texto todo quando é mais curto
        /// </summary>
        public static string sysLeft(string sTexto, int iTamanho)
        {
            if (sTexto == null)
                return "";
            return sTexto.Length <= iTamanho ? sTexto : sTexto.Substring(0, iTamanho);
        }
    }
}
