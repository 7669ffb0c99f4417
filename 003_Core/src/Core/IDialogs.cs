namespace Core
{
    public enum DialogType
    {
        Error,
        QuestionPermission
    }

    public enum DialogResultType
    {
        OK,
        Yes,
        No,
        Error
    }

    /// <summary>
    /// Окна ожидания и диалоги, которые показывает интерфейс (Events.Dialogs)
    /// </summary>
    public interface IDialogs
    {
        void ShowWaitMask(string msg);
        void CloseWaitMask();
        void ShowDialog(DialogType type, object msg, Events.DialogResultDelegate callback);
    }
}
