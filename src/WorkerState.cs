/*
 * Five worker states; Detenido is the default value, since it is zero.
 */
namespace WelmeVik.PrintQueue.Agent
{
    public enum WorkerState
    {
        Detenido,
        Iniciando,
        Conectado,
        Reconectando,
        SinConexion
    }
}
