using System;
using System.Data;

namespace AccessUtils
{
    /// <summary>
    /// Estruturas das DataTables que os conectores preenchem.
    /// </summary>
    public static class AccessUtils
    {
        /// <summary>
        /// Tabela de utilizadores: uma linha por utilizador, com as tabelas das fingers,
        /// faces e palms.
        /// </summary>
        public static DataTable GenerateUserInformationTable()
        {
            DataTable dt = new DataTable("UserInformation");
            dt.Columns.Add("UserID", typeof(string));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Password", typeof(string));
            dt.Columns.Add("Privilege", typeof(int));
            dt.Columns.Add("Enabled", typeof(bool));
            dt.Columns.Add("CardNumber", typeof(string));
            dt.Columns.Add("Fingers", typeof(DataTable));
            dt.Columns.Add("HasAccess", typeof(bool));
            dt.Columns.Add("AccessGroup", typeof(int));
            dt.Columns.Add("Faces", typeof(DataTable));
            dt.Columns.Add("Palms", typeof(DataTable));
            return dt;
        }

        /// <summary>
        /// Tabela das fingers de um utilizador.
        /// </summary>
        public static DataTable GenerateFingerTable()
        {
            DataTable dt = new DataTable("Fingers");
            dt.Columns.Add("FingerIndex", typeof(int));
            dt.Columns.Add("FingerString", typeof(string));
            dt.Columns.Add("TemplateSize", typeof(int));
            dt.Columns.Add("Template", typeof(byte[]));
            return dt;
        }

        /// <summary>
        /// Tabela de movimentos: um movimento por linha.
        /// </summary>
        public static DataTable GenerateGeneralLogTable()
        {
            DataTable dt = new DataTable("GeneralLog");
            dt.Columns.Add("UserID", typeof(string));
            dt.Columns.Add("VerifyMode", typeof(int));
            dt.Columns.Add("InOutMode", typeof(int));
            dt.Columns.Add("WorkCode", typeof(int));
            dt.Columns.Add("DateTime", typeof(DateTime));
            dt.Columns.Add("CardNumber", typeof(string));
            dt.Columns.Add("DoorNumber", typeof(int));
            return dt;
        }
    }
}
