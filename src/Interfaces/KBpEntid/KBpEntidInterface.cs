/*
 * Declares the COM methods beyond IAppServer that KBpEntid implements, with array arguments typed
 * as object so that they cross COM as variants.
 */
using System;
using System.Runtime.InteropServices;

namespace KBpEntidBD
{
    /// <summary>
    /// The fixed Guid identifies this interface to COM clients, so changing it breaks existing
    /// registrations.
    /// </summary>
    [ComVisible(true), Guid("BBE52506-458F-4188-9D33-A9FB2B4D82D6")]
    public interface IKBpEntid
    {
        void Set_Appserver(string pStServidor, string pStServicio);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Divipol(object pDataIn, out object pDataOut, out string pStError);
        int InvocaDLL(object pDataIn, out object pDataOut, out string pStError);
        
    }
}
