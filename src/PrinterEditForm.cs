/*
 * Modal dialog that collects a printer's WelmeVik URL, name, ID, password and target physical
 * printer. The constructor fills the fields from the given config and password, and seeds Result
 * with a field-by-field copy of that config. Pressing Aceptar (or Enter) runs the validation in
 * BtnOk_Click. Only when every check passes does it write the cleaned values into Result, put the
 * plain password in ResultPasswd, and close with DialogResult.OK. ProtectedPasswd and Enabled pass
 * through unchanged, so nothing here encrypts the password.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using WelmeVik.PrintQueue.Agent.Config;

namespace WelmeVik.PrintQueue.Agent
{
    /// <summary>
    /// Diálogo para Agregar/Editar impresora. URL, Nombre, ID en WelmeVik,
    /// contraseña y la impresora física a la que se mandan los trabajos.
    /// </summary>
    public class PrinterEditForm : Form
    {
        private readonly TextBox _txtUrl;
        private readonly TextBox _txtName;
        private readonly TextBox _txtId;
        private readonly TextBox _txtPasswd;
        private readonly ComboBox _cmbPhysical;

        private readonly Button _btnOk;
        private readonly Button _btnCancel;

        /// <summary>
        /// Configuración ya editada. Copia de la recibida como <c>initial</c>,
        /// con URL, nombre, ID e impresora física actualizados al aceptar.
        /// </summary>
        public PrinterConfig Result { get; private set; } = new PrinterConfig();

        /// <summary>Contraseña en texto plano tal como el usuario la escribió (antes de cifrar).</summary>
        public string ResultPasswd { get; private set; } = "";

        /// <summary>
        /// isEdit only changes the window title. initialPasswd is shown in the masked password box
        /// and is required again before the dialog will accept.
        /// </summary>
        public PrinterEditForm(PrinterConfig initial, string initialPasswd, bool isEdit)
        {
            Text            = isEdit ? "Editar impresora" : "Agregar impresora";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterParent;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ClientSize      = new Size(440, 278);

            Label lblUrl      = new Label { Text = "URL WelmeVik:",       Location = new Point(15, 18),  AutoSize = true };
            Label lblName     = new Label { Text = "Nombre:",           Location = new Point(15, 52),  AutoSize = true };
            Label lblId       = new Label { Text = "ID en WelmeVik:",     Location = new Point(15, 86),  AutoSize = true };
            Label lblPasswd   = new Label { Text = "Contraseña:",       Location = new Point(15, 120), AutoSize = true };
            Label lblPhysical = new Label { Text = "Impresora física:", Location = new Point(15, 154), AutoSize = true };

            _txtUrl = new TextBox
            {
                Location = new Point(140, 15),
                Size     = new Size(280, 23),
                Text     = initial.BaseUrl
            };

            _txtName = new TextBox
            {
                Location = new Point(140, 49),
                Size     = new Size(280, 23),
                Text     = initial.Name
            };

            _txtId = new TextBox
            {
                Location = new Point(140, 83),
                Size     = new Size(280, 23),
                Text     = initial.Id
            };

            _txtPasswd = new TextBox
            {
                Location                 = new Point(140, 117),
                Size                     = new Size(280, 23),
                UseSystemPasswordChar    = true,
                Text                     = initialPasswd
            };

            _cmbPhysical = new ComboBox
            {
                Location      = new Point(140, 151),
                Size          = new Size(280, 23),
                DropDownStyle = ComboBoxStyle.DropDown
            };

            // InstalledPrinters gives the names of the printers installed on this machine. The
            // DropDown style still lets the user type any name that is not in the list.
            foreach (string p in PrinterSettings.InstalledPrinters)
            {
                _cmbPhysical.Items.Add(p);
            }

            // Text is set after the items are loaded, so a saved printer name that is no longer
            // installed still shows as typed text.
            _cmbPhysical.Text = initial.PhysicalPrinter;

            Label lblHint = new Label
            {
                Text      = "La contraseña se guarda cifrada con DPAPI en %APPDATA%\\WelmeVik\\PrintQueue.",
                Location  = new Point(15, 189),
                AutoSize  = true,
                ForeColor = Color.DimGray
            };

            // DialogResult.None stops this button from closing the form by itself, which leaves
            // BtnOk_Click free to keep the dialog open when validation fails. Because it is also
            // the AcceptButton, pressing Enter goes through the same checks.
            _btnOk = new Button
            {
                Text        = "Aceptar",
                Location    = new Point(240, 233),
                Size        = new Size(90, 30),
                DialogResult = DialogResult.None
            };
            _btnOk.Click += BtnOk_Click;

            // Cancel (or Esc, as the CancelButton) closes without validating. Result then still
            // holds the unmodified copy built in the constructor.
            _btnCancel = new Button
            {
                Text        = "Cancelar",
                Location    = new Point(335, 233),
                Size        = new Size(90, 30),
                DialogResult = DialogResult.Cancel
            };

            Controls.AddRange(new Control[]
            {
                lblUrl, lblName, lblId, lblPasswd, lblPhysical,
                _txtUrl, _txtName, _txtId, _txtPasswd, _cmbPhysical,
                lblHint, _btnOk, _btnCancel
            });

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            // Result is a new object, so the edits in BtnOk_Click never touch the caller's initial
            // config. Any property not listed here keeps the default of a new PrinterConfig.
            Result = new PrinterConfig
            {
                Name            = initial.Name,
                Id              = initial.Id,
                BaseUrl         = initial.BaseUrl,
                ProtectedPasswd = initial.ProtectedPasswd,
                PhysicalPrinter = initial.PhysicalPrinter,
                Enabled         = initial.Enabled
            };
        }

        /// <summary>
        /// The checks run in this order: URL present, URL scheme, name, ID, password. The first
        /// failure shows a warning, focuses that field and returns, leaving the dialog open and
        /// Result untouched.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            string url    = _txtUrl.Text.Trim();
            string name   = _txtName.Text.Trim();
            string id     = _txtId.Text.Trim();
            // The password is not trimmed, so leading and trailing spaces stay part of it. A
            // password made only of spaces passes the length check.
            string passwd = _txtPasswd.Text;
            // The physical printer is never validated, so an empty string or a name that is not
            // installed is accepted.
            string phys   = _cmbPhysical.Text.Trim();

            if (url.Length == 0)
            {
                MessageBox.Show(this, "La URL de WelmeVik es obligatoria.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtUrl.Focus();
                return;
            }
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                MessageBox.Show(this, "La URL debe iniciar con http:// o https://", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtUrl.Focus();
                return;
            }
            if (name.Length == 0)
            {
                MessageBox.Show(this, "El nombre es obligatorio.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtName.Focus();
                return;
            }
            if (id.Length == 0)
            {
                MessageBox.Show(this, "El ID en WelmeVik es obligatorio.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtId.Focus();
                return;
            }
            if (passwd.Length == 0)
            {
                MessageBox.Show(this, "La contraseña es obligatoria.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtPasswd.Focus();
                return;
            }

            Result.BaseUrl         = url.TrimEnd('/');
            Result.Name            = name;
            Result.Id              = id;
            Result.PhysicalPrinter = phys;
            ResultPasswd           = passwd;

            // A DialogResult of OK is the signal to the code that showed the dialog that Result
            // and ResultPasswd now hold the accepted values.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
