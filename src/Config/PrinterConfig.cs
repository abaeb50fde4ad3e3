namespace WelmeVik.PrintQueue.Agent.Config
{
    /// <summary>
    /// Una impresora configurada: su cuenta en WelmeVik (URL, ID y contraseña cifrada)
    /// y la impresora física a la que se mandan sus trabajos.
    /// </summary>
    public class PrinterConfig
    {
        public string Name { get; set; } = "";
        public string Id { get; set; } = "";
        public string BaseUrl { get; set; } = "";

        /// <summary>Contraseña cifrada con DPAPI, en Base64 (ver <see cref="ConfigService.ProtectPassword"/>).</summary>
        public string ProtectedPasswd { get; set; } = "";

        public string PhysicalPrinter { get; set; } = "";

        /// <summary>True por defecto: el diálogo de "Agregar" no lo edita.</summary>
        public bool Enabled { get; set; } = true;
    }
}
