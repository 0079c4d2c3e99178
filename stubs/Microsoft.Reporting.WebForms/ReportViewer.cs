// Stand-in for Microsoft's ReportViewer (Microsoft.Reporting.WebForms), written for this project: no registry here
// serves it and a report renderer is not rebuilt. It shows, and renders in any format, its first data source as a
// plain HTML table.
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.Reporting.WebForms
{
    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class LocalReport
    {
        private readonly List<ReportDataSource> dataSources = new List<ReportDataSource>();

        public IList<ReportDataSource> DataSources
        {
            get { return dataSources; }
        }

        /// <summary>
        /// The format is ignored: every format gives the same UTF-8 HTML table, unlike
        /// ReportViewer, which renders the report definition in the requested format.
        /// </summary>
        public byte[] Render(string format)
        {
            return Encoding.UTF8.GetBytes(ToHtml());
        }

        internal string ToHtml()
        {
            StringBuilder sb = new StringBuilder("<table class=\"report\" border=\"1\">");
            DataTable dt = dataSources.Count > 0 ? dataSources[0].Value as DataTable : null;
            if (dt != null)
            {
                sb.Append("<tr>");
                foreach (DataColumn col in dt.Columns)
                    sb.Append("<th>").Append(HttpUtility.HtmlEncode(col.ColumnName)).Append("</th>");
                sb.Append("</tr>");
                foreach (DataRow row in dt.Rows)
                {
                    sb.Append("<tr>");
                    foreach (object value in row.ItemArray)
                        sb.Append("<td>").Append(HttpUtility.HtmlEncode(value.ToString())).Append("</td>");
                    sb.Append("</tr>");
                }
            }
            return sb.Append("</table>").ToString();
        }
    }

    public class ReportViewer : WebControl
    {
        private readonly LocalReport localReport = new LocalReport();

        public LocalReport LocalReport
        {
            get { return localReport; }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write(localReport.ToHtml());
        }
    }
}
