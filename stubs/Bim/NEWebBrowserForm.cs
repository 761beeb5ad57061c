// Stand-in for the browser window of the maker's platform (Bim.Common.Controls): there is no
// browser engine here, so the window shows the page address and the values it was given, with
// the session it runs in (kept current, so a renewed token shows).
using System;
using System.Drawing;
using System.Windows.Forms;
using Bim.Common.Context;

namespace Bim.Common.Controls
{
    public class NEWebFormParamer
    {
        public Size MinSize { get; set; }
        public bool Sizable { get; set; }
        public Size Size { get; set; }
        public FormStartPosition StartPosition { get; set; }
        public FormWindowState WindowState { get; set; }
        public string Url { get; set; }
        public string Presenter { get; set; }
    }

    public class NEWebBrowserForm : Form
    {
        private readonly NEWebFormParamer paramer;
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private readonly Timer refresh = new Timer { Interval = 1000 };

        public NEWebBrowserForm(NEWebFormParamer paramer)
        {
            this.paramer = paramer;
            Text = Application.ProductName;
            MinimumSize = paramer.MinSize;
            Size = paramer.Size;
            StartPosition = paramer.StartPosition;
            WindowState = paramer.WindowState;
            FormBorderStyle = paramer.Sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
            Controls.Add(page);
            refresh.Tick += (s, e) => ShowPage();
            refresh.Start();
            ShowPage();
        }

        private void ShowPage()
        {
            var address = ServerConfiguration.Address;
            string server = address.ServerType != null && address.ServerType.TryGetValue(address.IsUsed, out string s) ? s : null;
            string text = string.Join(Environment.NewLine,
                "Url: " + paramer.Url,
                "Presenter: " + paramer.Presenter,
                "Server: " + server + address.URLVirtualPath,
                "RootPath: " + AppConfiguration.RootPath,
                "SignInputPath: " + AppConfiguration.SignInputPath,
                "SignOutputPath: " + AppConfiguration.SignOutputPath,
                "ApprovalSignerExcelPath: " + AppConfiguration.ApprovalSignerExcelPath,
                "ApprovalTemplatesExcelPath: " + AppConfiguration.ApprovalTemplatesExcelPath,
                "CurrentToken: " + AppConfiguration.CurrentToken,
                "RefreshToken: " + AppConfiguration.RefreshToken);
            if (page.Text != text)
                page.Text = text;
        }
    }
}
