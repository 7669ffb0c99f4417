using Core.DataIO;
using System.Xml.Serialization;
using Core;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Internal to this assembly. Data is expected only when ResultCode is Ok.
    /// </summary>
    class ResponseCheckExt
    {
        /// <summary>
        /// Результат выполнения операции.
        /// </summary>
        public DocumentRequestResultCode ResultCode { get; set; }

        /// <summary>
        /// Сообщение об ошибке для тех случаев, где это возможно
        /// </summary>
        public string ResultText { get; set; }

        /// <summary>
        /// Данные фискального документа согласно объявленному в запросе типу.
        /// Этот атрибут является обязательным, если в поле result ResultCode.Ok, 
        /// иначе - он пропускается.
        /// </summary>
        public string Data { get; set; }
    }
}
