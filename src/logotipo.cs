using System.Data;

namespace Nfe
{
    /// <summary>
    /// Typed dataset for the DANFE report's Image table: the logo's path and its bytes.
    /// </summary>
    public class logotipo : DataSet
    {
        public logotipo()
        {
            DataTable table = Tables.Add("Image");
            table.Columns.Add("Caminho", typeof(string));
            table.Columns.Add("Imagem", typeof(byte[]));
        }
    }
}
