namespace Assembler.Interfaces
{
    /// <summary>
    /// Interface for configuracion of the assembler
    /// </summary>
    public interface IConfig
    {

        /// <summary>
        /// Numero de datos de la Alu, usado por el writer de cvs
        /// </summary>
        int alu_bits { get; set; }

        /// <summary>
        /// Complemento a 2 o magnitud y signo
        /// </summary>
        bool two_complement { get; set; }

        /// <summary>
        /// Numero de direcciones de ram, usado por el writer de MARS
        /// </summary>
        int ram_bits { get; set; }

        /// <summary>
        /// Numero de instrucciones de rom, usado por el writer de MARS
        /// </summary>
        int rom_bits { get; set; }

        /// <summary>
        /// Extension del archivo a leer
        /// </summary>
        string extension_in { get; set; }

        /// <summary>
        /// Extension del archivo de salida
        /// </summary>
        string extension_out { get; set; }

        /// <summary>
        /// Ruta del archivo leido, usado para algunos writers
        /// </summary>
        string file_path { get; set; }

        /// <summary>
        /// Ruta del archivo salida, usado para algunos writers
        /// </summary>
        string result_path { get; set; }

        /// <summary>
        /// Mostrar los errores de carga de los plug-ins
        /// </summary>
        bool dll_report_error { get; set; }

    }
}
