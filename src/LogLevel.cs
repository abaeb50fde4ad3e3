/*
 * Three severity levels, with Info lowest and Error highest in value.
 */
namespace WelmeVik.PrintQueue.Agent
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}
