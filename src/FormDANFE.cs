/*
 * Shows the DANFE for an electronic invoice XML file in a Crystal Reports viewer and lets the user
 * save it as PDF. openDanfe reads the XML into a DataSet and adds any optional tables and columns
 * the note leaves out. It then builds a product table through GeraDsProd, a barcode of the access
 * key, and a logo image through carregaImagem, binds them all to a new DANFE report and hands that
 * report to the viewer. The report stays in reportDocument, which button1_Click exports, so a
 * DANFE must have been opened before the PDF button can write a file. Failures in either path end
 * in a message box and are not passed on to the caller.
 */
using System;
using System.Windows.Forms;
using BarcodeLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Data;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;

namespace Nfe
{
    public partial class FormDANFE : Form
    {
        /// <summary>
        /// The report that openDanfe built most recently, and the one the PDF button exports; it
        /// stays null until openDanfe first reaches the line that creates it.
        /// </summary>
        private DANFE reportDocument;

        /// <summary>
        /// InitializeComponent creates the docked report viewer and the PDF button and wires
        /// button1_Click and DANFE_Load.
        /// </summary>
        public FormDANFE()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to the form's Load event but empty, so the viewer shows nothing until a caller
        /// invokes openDanfe.
        /// </summary>
        private void DANFE_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// xml is a file path, since both ds.ReadXml and GeraDsProd's XmlDocument.Load open it.
        /// imgLogotipo is an image path or an empty string, and statusDanfe is passed unchanged to
        /// the report parameter DocIdStatus.
        /// </summary>
        public void openDanfe(string xml, string imgLogotipo, int statusDanfe)
        {
            // Any exception, including one rethrown by GeraDsProd or a missing ide, dest, emit,
            // enderDest or enderEmit table, ends in the error message box and leaves the viewer's
            // current report in place.
            try
            {
                // Only the empty string returns early; a null path goes on to ReadXml and ends in
                // the catch below.
                if (xml == "") return;

                reportDocument = new DANFE();
                // ler o xml da nota
                DataSet ds = new DataSet();
                // ReadXml infers one table per repeating or nested element (ide, dest, emit,
                // transporta and so on), so tables and columns exist only for elements present in
                // this particular note.
                ds.ReadXml(xml);
                // The products are loaded separately through GeraDsProd, because each prod row
                // must be merged with the ICMS and IPI values of its imposto sibling, which the
                // inferred tables keep apart.
                DataSet ds_produtos = GeraDsProd(xml);
                reportDocument.Database.Tables["DetalheProdNFe"].SetDataSource(ds_produtos);

                // Verifica se possui as tabelas e cria se necessario
                if (!ds.Tables["ide"].Columns.Contains("dhSaiEnt")) ds.Tables["ide"].Columns.Add("dhSaiEnt");
                // From here on, each column the report binds to is added when absent, so a
                // recipient with only a CPF, no IE or no phone still yields the full set of names,
                // with the values left empty.
                if (!ds.Tables["dest"].Columns.Contains("CPF")) ds.Tables["dest"].Columns.Add("CPF");
                if (!ds.Tables["dest"].Columns.Contains("CNPJ")) ds.Tables["dest"].Columns.Add("CNPJ");
                if (!ds.Tables["dest"].Columns.Contains("IE")) ds.Tables["dest"].Columns.Add("IE");
                if (!ds.Tables["enderDest"].Columns.Contains("fone")) ds.Tables["enderDest"].Columns.Add("fone");
                if (!ds.Tables["enderDest"].Columns.Contains("xCpl")) ds.Tables["enderDest"].Columns.Add("xCpl");
                
                if (!ds.Tables["emit"].Columns.Contains("CNPJ")) ds.Tables["emit"].Columns.Add("CNPJ");
                if (!ds.Tables["emit"].Columns.Contains("CPF")) ds.Tables["emit"].Columns.Add("CPF");
                if (!ds.Tables["enderEmit"].Columns.Contains("fone")) ds.Tables["enderEmit"].Columns.Add("fone");
                if (!ds.Tables["enderEmit"].Columns.Contains("xCpl")) ds.Tables["enderEmit"].Columns.Add("xCpl");
                
                // Whole optional blocks get the same treatment: when the note has no transporta
                // element, an empty table with every expected column is created, and otherwise
                // only the missing columns are added.
                if (!ds.Tables.Contains("transporta"))
                {
                    ds.Tables.Add("transporta");
                    ds.Tables["transporta"].Columns.Add("CNPJ");
                    ds.Tables["transporta"].Columns.Add("CPF");
                    ds.Tables["transporta"].Columns.Add("xNome");
                    ds.Tables["transporta"].Columns.Add("IE");
                    ds.Tables["transporta"].Columns.Add("xEnder");
                    ds.Tables["transporta"].Columns.Add("xMun");
                    ds.Tables["transporta"].Columns.Add("UF");
                }
                else
                {
                    if (!ds.Tables["transporta"].Columns.Contains("CNPJ")) ds.Tables["transporta"].Columns.Add("CNPJ");
                    if (!ds.Tables["transporta"].Columns.Contains("CPF")) ds.Tables["transporta"].Columns.Add("CPF");
                    if (!ds.Tables["transporta"].Columns.Contains("xNome")) ds.Tables["transporta"].Columns.Add("xNome");
                    if (!ds.Tables["transporta"].Columns.Contains("IE")) ds.Tables["transporta"].Columns.Add("IE");
                    if (!ds.Tables["transporta"].Columns.Contains("xEnder")) ds.Tables["transporta"].Columns.Add("xEnder");
                    if (!ds.Tables["transporta"].Columns.Contains("xMun")) ds.Tables["transporta"].Columns.Add("xMun");
                    if (!ds.Tables["transporta"].Columns.Contains("UF")) ds.Tables["transporta"].Columns.Add("UF");
                }
                
                if (!ds.Tables.Contains("veicTransp"))
                {
                    ds.Tables.Add("veicTransp");
                    ds.Tables["veicTransp"].Columns.Add("placa");
                    ds.Tables["veicTransp"].Columns.Add("UF");
                    ds.Tables["veicTransp"].Columns.Add("RNTC");
                }
                else
                {
                    if (!ds.Tables["veicTransp"].Columns.Contains("placa")) ds.Tables["veicTransp"].Columns.Add("placa");
                    if (!ds.Tables["veicTransp"].Columns.Contains("UF")) ds.Tables["veicTransp"].Columns.Add("UF");
                    if (!ds.Tables["veicTransp"].Columns.Contains("RNTC")) ds.Tables["veicTransp"].Columns.Add("RNTC");
                }
                
                if (!ds.Tables.Contains("vol"))
                {
                    ds.Tables.Add("vol");
                    ds.Tables["vol"].Columns.Add("qVol");
                    ds.Tables["vol"].Columns.Add("esp");
                    ds.Tables["vol"].Columns.Add("marca");
                    ds.Tables["vol"].Columns.Add("nVol");
                    ds.Tables["vol"].Columns.Add("pesoL");
                    ds.Tables["vol"].Columns.Add("pesoB");
                }
                else
                {
                    if (!ds.Tables["vol"].Columns.Contains("qVol")) ds.Tables["vol"].Columns.Add("qVol");
                    if (!ds.Tables["vol"].Columns.Contains("esp")) ds.Tables["vol"].Columns.Add("esp");
                    if (!ds.Tables["vol"].Columns.Contains("marca")) ds.Tables["vol"].Columns.Add("marca");
                    if (!ds.Tables["vol"].Columns.Contains("nVol")) ds.Tables["vol"].Columns.Add("nVol");
                    if (!ds.Tables["vol"].Columns.Contains("pesoL")) ds.Tables["vol"].Columns.Add("pesoL");
                    if (!ds.Tables["vol"].Columns.Contains("pesoB")) ds.Tables["vol"].Columns.Add("pesoB");
                }
                if (!ds.Tables.Contains("infAdic"))
                {
                    ds.Tables.Add("infAdic");
                    ds.Tables["infAdic"].Columns.Add("infAdFisco");
                    ds.Tables["infAdic"].Columns.Add("infCpl");
                }
                else
                {
                    if (!ds.Tables["infAdic"].Columns.Contains("infAdFisco")) ds.Tables["infAdic"].Columns.Add("infAdFisco");
                    if (!ds.Tables["infAdic"].Columns.Contains("infCpl")) ds.Tables["infAdic"].Columns.Add("infCpl");
                }

                // When cobr is missing, only its key column cobr_Id is created; an existing cobr
                // table is left exactly as ReadXml built it.
                if (!ds.Tables.Contains("cobr"))
                {
                    ds.Tables.Add("cobr");
                    ds.Tables["cobr"].Columns.Add("cobr_Id");
                }

                // A newly created dup table gets cobr_Id as well, matching the column ReadXml
                // would create to link dup rows to cobr; an existing dup table only gets its
                // missing value columns.
                if (!ds.Tables.Contains("dup"))
                {
                    ds.Tables.Add("dup");
                    ds.Tables["dup"].Columns.Add("nDup");
                    ds.Tables["dup"].Columns.Add("dVenc");
                    ds.Tables["dup"].Columns.Add("vDup");
                    ds.Tables["dup"].Columns.Add("cobr_Id");
                }
                else
                {
                    if (!ds.Tables["dup"].Columns.Contains("nDup")) ds.Tables["dup"].Columns.Add("nDup");
                    if (!ds.Tables["dup"].Columns.Contains("dVenc")) ds.Tables["dup"].Columns.Add("dVenc");
                    if (!ds.Tables["dup"].Columns.Contains("vDup")) ds.Tables["dup"].Columns.Add("vDup");
                }

                if (!ds.Tables.Contains("ISSQNtot"))
                {
                    ds.Tables.Add("ISSQNtot");
                    ds.Tables["ISSQNtot"].Columns.Add("vServ");
                    ds.Tables["ISSQNtot"].Columns.Add("vBC");
                    ds.Tables["ISSQNtot"].Columns.Add("vISS");
                    ds.Tables["ISSQNtot"].Columns.Add("vPIS");
                    ds.Tables["ISSQNtot"].Columns.Add("vCOFINS");
                }
                else
                {
                    if (!ds.Tables["ISSQNtot"].Columns.Contains("vServ")) ds.Tables["ISSQNtot"].Columns.Add("vServ");
                    if (!ds.Tables["ISSQNtot"].Columns.Contains("vBC")) ds.Tables["ISSQNtot"].Columns.Add("vBC");
                    if (!ds.Tables["ISSQNtot"].Columns.Contains("vISS")) ds.Tables["ISSQNtot"].Columns.Add("vISS");
                    if (!ds.Tables["ISSQNtot"].Columns.Contains("vPIS")) ds.Tables["ISSQNtot"].Columns.Add("vPIS");
                    if (!ds.Tables["ISSQNtot"].Columns.Contains("vCOFINS")) ds.Tables["ISSQNtot"].Columns.Add("vCOFINS");
                }

                // The access key comes only from a protocol already in the file: if infProt is
                // absent, chave stays empty and no barcode is drawn.
                string chave = "";
                if (!ds.Tables.Contains("infProt"))
                {
                    ds.Tables.Add("infProt");
                    ds.Tables["infProt"].Columns.Add("nProt");
                    ds.Tables["infProt"].Columns.Add("dhRecbto");
                }
                else
                {
                    if (!ds.Tables["infProt"].Columns.Contains("nProt")) ds.Tables["infProt"].Columns.Add("nProt");
                    if (!ds.Tables["infProt"].Columns.Contains("dhRecbto")) ds.Tables["infProt"].Columns.Add("dhRecbto");
                    // Takes chNFe from the first infProt row; an infProt without rows or without
                    // that column throws here and ends in the catch.
                    chave = ds.Tables["infProt"].Rows[0]["chNFe"].ToString();
                }

                // gerar nosso dataset do codigo de barras
                codbarras ds_Barcode = new codbarras();

                // With no key, the CodigoBar report table is never given a data source, so the
                // barcode area has nothing bound.
                if (chave != "")
                {
                    Barcode bc = new Barcode();
                    // CODE128C encodes digits in pairs, so the key has to be all digits for Encode
                    // to succeed.
                    bc.Encode(BarcodeLib.TYPE.CODE128C, chave);
                    // The PNG bytes go straight into a dataset row; nothing is written to disk.
                    byte[] img = bc.GetImageData(SaveTypes.PNG);

                    // The first value is an empty string and the second is the image bytes,
                    // matching the two columns of CodigoBar in the codbarras dataset.
                    ds_Barcode.Tables["CodigoBar"].Rows.Add(new object[] { "", img });

                    reportDocument.Database.Tables["CodigoBar"].SetDataSource(ds_Barcode);
                }
                // gerar o dataset do logotipo
                logotipo ds_logo = new logotipo();

                // ler a imagem na pasta
                if (imgLogotipo != "")
                {
                    // carregaImagem returns null when the path does not exist, so a wrong logo
                    // path still adds a row, only with a null image, and Photo1 stays visible.
                    byte[] img = carregaImagem(imgLogotipo);
                    // The path itself goes in the first column and the bytes in the second.
                    ds_logo.Tables["Image"].Rows.Add(new object[] { imgLogotipo, img });

                    reportDocument.Database.Tables["Image"].SetDataSource(ds_logo);
                }
                else
                {
                    // The empty logotipo dataset is still bound so that the Image table has a
                    // source even without a logo.
                    reportDocument.Database.Tables["Image"].SetDataSource(ds_logo);

                    // Hides the report's picture object only when no logo path was given at all.
                    reportDocument.ReportDefinition.ReportObjects["Photo1"].ObjectFormat.EnableSuppress = true;
                }

                // The main report and its first subreport are both fed the same invoice dataset.
                // DocIdStatus is set after the data sources are bound. The report that the viewer
                // showed before is closed once the new one takes its place.
                reportDocument.SetDataSource(ds);

                // The as cast yields null on the first call or when the viewer holds something
                // other than a ReportDocument, and in that case nothing is closed.
                ReportDocument anterior = crystalReportViewer1.ReportSource as ReportDocument;
                crystalReportViewer1.ReportSource = reportDocument;
                if (anterior != null) anterior.Close();

                // The main report's dataset is also the source for the first subreport; a report
                // without subreports throws here.
                reportDocument.Subreports[0].SetDataSource(ds);
                reportDocument.SetParameterValue("DocIdStatus", statusDanfe);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao abrir a DANFE. Detalhes: " + ex.Message, "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the whole file as bytes, or null when the file does not exist.
        /// </summary>
        public byte[] carregaImagem(string imagem)
        {
            FileStream fs;
            if (File.Exists(imagem))
            {
                fs = new FileStream(imagem, FileMode.Open, FileAccess.Read);
            }
            else
            {
                fs = null;
            }

            BinaryReader b;
            byte[] foto;

            if (fs != null)
            {
                b = new BinaryReader(fs);
                // Reads the full length in one call; Convert.ToInt32 throws OverflowException for
                // a file larger than int.MaxValue bytes.
                foto = b.ReadBytes(Convert.ToInt32(fs.Length));
                // Closing the reader before the stream keeps the order reader, then stream.
                b.Close();
                fs.Close();
            }
            else
            {
                foto = null;
            }

            return (foto);
        }

        private DataSet GeraDsProd(string caminhoXml)
        {
            // Builds a dataset holding one DetalheProdNFe table, with a row for each prod element
            // of the note, in document order.
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("DetalheProdNFe");
            XmlDocument doc = new XmlDocument();
            // With no resolver, Load fetches no external DTDs or entities referenced by the file.
            doc.XmlResolver = null;

            try
            {
                doc.Load(caminhoXml);
                // Matches prod elements at any depth, so each item of the note gives one element
                // in this list.
                XmlNodeList xNodeListProd = doc.GetElementsByTagName("prod");

                dt.Columns.Add("cProd");
                dt.Columns.Add("xProd");
                dt.Columns.Add("NCM");
                dt.Columns.Add("CFOP");
                dt.Columns.Add("uCom");
                dt.Columns.Add("qCom");
                dt.Columns.Add("vUnCom");
                dt.Columns.Add("vProd");
                dt.Columns.Add("vUnTrib");

                // Tax columns that the loop below fills from the imposto element next to each
                // prod.
                dt.Columns.Add("CST");
                dt.Columns.Add("orig");
                dt.Columns.Add("vBC");
                dt.Columns.Add("pICMS");
                dt.Columns.Add("vICMS");

                dt.Columns.Add("vIPI");
                dt.Columns.Add("pIPI");

                ds.Tables.Add(dt);

                foreach (XmlNode node in xNodeListProd)
                {

                    // The row is added before it is filled; because it is the same DataRow object,
                    // values set afterwards still land in the table.
                    DataRow ROW = dt.NewRow();
                    dt.Rows.Add(ROW);

                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        // Only the child names in the switch are copied; other children of prod
                        // are skipped, and a column whose element is missing stays DBNull.
                        string xName = node.ChildNodes.Item(i).Name;

                        switch (xName)
                        {
                            case "cProd":
                                ROW["cProd"] = node.ChildNodes.Item(i).InnerXml;
                                break;
                            case "xProd":
                                ROW["xProd"] = node.ChildNodes.Item(i).InnerXml;
                                break;
                            case "NCM":
                                ROW["NCM"] = node.ChildNodes.Item(i).InnerXml;
                                break;
                            case "CFOP":
                                ROW["CFOP"] = node.ChildNodes.Item(i).InnerXml;
                                break;
                            case "uCom":
                                ROW["uCom"] = node.ChildNodes.Item(i).InnerXml;
                                break;
                            case "qCom":
                                ROW["qCom"] = String.Format("{0:d}", node.ChildNodes.Item(i).InnerXml);
                                break;
                            case "vUnCom":
                                ROW["vUnCom"] = String.Format("{0:d}", node.ChildNodes.Item(i).InnerXml);
                                break;
                            case "vProd":
                                ROW["vProd"] = String.Format("{0:d}", node.ChildNodes.Item(i).InnerXml);
                                break;
                            case "vUnTrib":
                                ROW["vUnTrib"] = String.Format("{0:d}", node.ChildNodes.Item(i).InnerXml);
                                break;
                        }

                    }

                    // Defaults shown when a product has no ICMS or IPI values or when its imposto
                    // element is missing; the loops below overwrite them only with non-empty text.
                    ROW["vBC"]="0.00";
                    ROW["pICMS"]="0.00";
                    ROW["vICMS"]="0.00";
                    ROW["vIPI"]="0.00";
                    ROW["pIPI"] = "0.00";

                    // The tax block is read only when the element right after prod is named
                    // imposto.
                    if (node.NextSibling.Name == "imposto")
                    {
                        for (int i = 0; i < node.NextSibling.ChildNodes.Count; i++)
                        {
                            string xName = node.NextSibling.ChildNodes.Item(i).Name;

                            switch (xName)
                            {
                                // ICMS holds one group element (such as ICMS00), and the group
                                // holds the fields, so j walks the groups and c walks each group's
                                // fields.
                                case "ICMS":
                                    for (int j = 0; j < node.NextSibling.ChildNodes.Item(i).ChildNodes.Count; j++)
                                    {
                                        for (int c = 0; c < node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Count; c++)
                                        {
                                            xName = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).Name;

                                            switch (xName)
                                            {
                                                case "CSOSN":
                                                    // CSOSN goes into the same CST column so the report
                                                    // shows one code either way; it is parsed and padded
                                                    // to three digits, so 101 stays "101" and 5 becomes
                                                    // "005". Non-numeric text throws FormatException.
                                                    ROW["CST"] = String.Format("{0:000}", Convert.ToInt32(node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml));
                                                    break;
                                                case "CST":
                                                    // CST is copied as text; if a group held both CST
                                                    // and CSOSN, the one later in element order wins.
                                                    ROW["CST"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    break;
                                                case "orig":
                                                    ROW["orig"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    break;
                                                case "vBC":
                                                    // An empty vBC keeps the "0.00" default rather than
                                                    // showing a blank.
                                                    if (node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml != string.Empty)
                                                    {
                                                        ROW["vBC"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    }
                                                    break;
                                                case "pICMS":
                                                    if (node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml != string.Empty)
                                                    {
                                                        ROW["pICMS"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    }
                                                    break;
                                                case "vICMS":
                                                    if (node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml != string.Empty)
                                                    {
                                                        ROW["vICMS"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                                case "IPI":
                                    // IPI follows the same two-level layout as ICMS; only vIPI and
                                    // pIPI are read from its group elements.
                                    for (int j = 0; j < node.NextSibling.ChildNodes.Item(i).ChildNodes.Count; j++)
                                    {
                                        for (int c = 0; c < node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Count; c++)
                                        {
                                            xName = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).Name;

                                            switch (xName)
                                            {
                                                case "vIPI":
                                                    if (node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml != string.Empty)
                                                    {
                                                        ROW["vIPI"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    }
                                                    break;
                                                case "pIPI":
                                                    if (node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml != string.Empty)
                                                    {
                                                        ROW["pIPI"] = node.NextSibling.ChildNodes.Item(i).ChildNodes.Item(j).ChildNodes.Item(c).InnerXml;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }

                return ds;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Exports the report that openDanfe last created to a PDF file the user picks. If no
        /// report was ever opened, reportDocument is null and the exception is shown by the catch.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                SaveFileDialog sfd = new SaveFileDialog();

                sfd.Filter = "Documentos PDF (*.pdf)|*.pdf";
                sfd.DefaultExt = "*.pdf";

               
                // Exports only when the dialog returns OK and a file name was chosen; cancelling
                // writes nothing.
                if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK && sfd.FileName.Length > 0)
                    reportDocument.ExportToDisk(CrystalDecisions.Shared.ExportFormatType.PortableDocFormat,sfd.FileName);
               
            }
            catch (Exception ex)
            {
                // Shows the full exception text, stack trace included, unlike the short message
                // that openDanfe shows.
                MessageBox.Show(ex.ToString());
            }

        }

      

    }
}
