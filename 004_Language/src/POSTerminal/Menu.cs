/*
 * Supplies the captions, hints and messages for the point-of-sale menus: sales and checks, shifts,
 * X- and Z-reports, warehouse, certificates, and sending a check by e-mail, SMS or Viber. Every
 * property passes three variants of one text to Lang.Text, always in the order English, Ukrainian,
 * Russian, so the same position holds the same language throughout. The class keeps no fields, and
 * each getter calls Lang.Text again on every read, so a caller gets the text for the language at
 * that moment. Texts ending in a space or ": " are prefixes for a value appended after them, and
 * CertDaysLeft carries a {0} placeholder meant for string.Format with the expiry date.
 */
namespace Language.POSTerminal
{
    /// <summary>
    /// Текст для отображения в объектах меню
    /// </summary>
    public class Menu
    {
        #region Справочники

        /// <summary>
        /// Подписано сертификатами
        /// </summary>
        public static string Signed { get { return Lang.Text("Signed by certificates", "Підписано сертифікатами", "Подписано сертификатами"); } }

        /// <summary>
        /// Торговые точки отсутствуют
        /// </summary>
        public static string NoOutlets { get { return Lang.Text("No outlets", "Торгові точки відсутні", "Торговые точки отсутствуют"); } }

        /// <summary>
        /// Неможливо розпізнати код
        /// </summary>
        public static string CanNotParseCode { get { return Lang.Text("Can not parse code", "Неможливо розпізнати код", "Невозможно распознать код"); } }

        /// <summary>
        /// Неможливо розпізнати штрих код
        /// </summary>
        public static string CanNotRecognizeTheBarcode { get { return Lang.Text("Can not recognize the barcode", "Неможливо розпізнати штрих код", "Невозможно распознать штрих код"); } }
        #endregion

        /// <summary>
        /// Додати товар
        /// </summary>
        public static string AddItem { get { return Lang.Text("Add item", "Додати товар", "Добавить товар"); } }

        /// <summary>
        /// Денежные средства
        /// </summary>
        public static string IncomeExpense { get { return Lang.Text("Cash", "Грошові кошти", "Денежные средства"); } }

        /// <summary>
        /// Доходы, расходы и книга учета
        /// </summary>
        public static string IncomeExpenseComm { get { return Lang.Text("Incoms, Expanses and audit", "Доходи, видатки та книга обліку", "Доходы, расходы и книга учета"); } }

        /// <summary>
        /// Отчетность
        /// </summary>
        public static string Reports { get { return Lang.Text("Reports", "Податки, платежі, звітність", "Налоги, платежи, отчетность"); } }

        /// <summary>
        /// Составление и редактирование отчетности
        /// </summary>
        public static string ReportsComm { get { return Lang.Text("Reports and schedules", "Календар звітності та подій", "Календарь отчетности и событий"); } }

        /// <summary>
        /// Зарплата
        /// </summary>
        public static string Salary { get { return Lang.Text("Salary", "Зарплата", "Зарплата"); } }

        /// <summary>
        /// Учет персонала и заработной платы
        /// </summary>
        public static string SalaryComm { get { return Lang.Text("Salary and personel", "Облік персоналу та заробітної плати", "Учет персонала и заработной платы"); } }

        /// <summary>
        /// Склад и торговля
        /// </summary>
        public static string Storehouse { get { return Lang.Text("Storehouse", "Склад та торгівля", "Склад и торговля"); } }

        /// <summary>
        /// Склад, товары, услуги и торговля
        /// </summary>
        public static string StorehouseComm { get { return Lang.Text("Storehouse, goods and trading", "Склад, товари, послуги та торгівля", "Склад, товары, услуги и торговля"); } }

        /// <summary>
        /// Договора
        /// </summary>
        public static string Contracts { get { return Lang.Text("Contracts", "Угоди", "Договоры"); } }

        #region  Торговля

        /// <summary>
        /// Heads the trading group of entries that follows it: sale, new or added check, archive,
        /// sales history, journal, and the X- and Z-reports. Like the other properties, it hands
        /// Lang.Text the English text "POS-terminal" first, then the Ukrainian and the Russian one,
        /// and this class keeps no copy of the result. A caption read once and stored elsewhere
        /// will therefore keep its old language after a switch, while a fresh read of this property
        /// goes through Lang.Text again. Any new text must keep the same argument order, or it will
        /// appear under the wrong language.
        /// </summary>
        public static string POS_terminal { get { return Lang.Text("POS-terminal", "POS-термінал", "POS-терминал"); } }

        /// <summary>
        /// Продажа
        /// </summary>
        public static string Sale { get { return Lang.Text("Sale", "Продаж", "Продажа"); } }

        /// <summary>
        /// Новый чек
        /// </summary>
        public static string Newcheck { get { return Lang.Text("New check", "Новий чек", "Новый чек"); } }

        /// <summary>
        /// Добавить чек
        /// </summary>
        public static string Addcheck { get { return Lang.Text("Add check", "Додати чек", "Добавить чек"); } }

        /// <summary>
        /// Архив
        /// </summary>
        public static string Archive { get { return Lang.Text("Archive", "Архів", "Архив"); } }

        /// <summary>
        /// Аналитика
        /// </summary>
        public static string Analytics { get { return Lang.Text("Analytics", "Аналітика", "Аналитика"); } }

        /// <summary>
        /// Чек
        /// </summary>
        public static string Check { get { return Lang.Text("Check", "Чек", "Чек"); } }

        /// <summary>
        /// Номенклатура
        /// </summary>
        public static string Nomenclature { get { return Lang.Text("Nomenclature", "Номенклатура", "Номенклатура"); } }

        /// <summary>
        /// История продаж
        /// </summary>
        public static string Saleshistory { get { return Lang.Text("Sales history", "Історія продажів", "История продаж"); } }

        /// <summary>
        /// Журнал
        /// </summary>
        public static string Journal { get { return Lang.Text("Journal", "Журнал", "Журнал"); } }

        /// <summary>
        /// X-отчет
        /// </summary>
        public static string X_report { get { return Lang.Text("X-report", "X-звіт", "X-отчет"); } }

        /// <summary>
        /// Сформировать Z-отчет
        /// </summary>
        public static string BuildZ_report { get { return Lang.Text("Build Z-report", "Сформувати Z-звіт", "Сформировать Z-отчет"); } }

        /// <summary>
        /// Z-отчет
        /// </summary>
        public static string Z_report { get { return Lang.Text("Z-report", "Z-звіт", "Z-отчет"); } }

        #endregion

        /// <summary>
        /// Договора и расчеты
        /// </summary>
        public static string ContractsComm { get { return Lang.Text("Contracts and accounting", "Угоди та розрахунки", "Договора и расчеты"); } }

        /// <summary>
        /// Контрагенты
        /// </summary>
        public static string Agents { get { return Lang.Text("Contracting parties", "Контрагенти", "Контрагенты"); } }

        /// <summary>
        /// Настройки
        /// </summary>
        public static string Settings { get { return Lang.Text("Settings", "Налаштування", "Настройки"); } }

        #region Склад

        /// <summary>
        /// Приход
        /// </summary>
        public static string Incoming { get { return Lang.Text("Incoming", "Надходження", "Приход"); } }

        /// <summary>
        /// Перемещение
        /// </summary>
        public static string Move { get { return Lang.Text("Move", "Переміщення", "Перемещение"); } }

        /// <summary>
        /// Остатки
        /// </summary>
        public static string Residues { get { return Lang.Text("Residues", "Залишки", "Остатки"); } }

        /// <summary>
        /// Движение по товару
        /// </summary>
        public static string MovementOfTheGoods { get { return Lang.Text("Movement of the goods", "Рух по товару", "Движение по товару"); } }

        /// <summary>
        /// Справочники
        /// </summary>
        public static string Directories { get { return Lang.Text("Directories", "Довідники", "Справочники"); } }

        /// <summary>
        /// Товары
        /// </summary>
        public static string Product { get { return Lang.Text("Product", "Товари", "Товары"); } }

        /// <summary>
        /// Склады
        /// </summary>
        public static string Warehouses { get { return Lang.Text("Warehouses", "Склади", "Склады"); } }

        /// <summary>
        /// Наименование
        /// </summary>
        public static string Name { get { return Lang.Text("Name", "Найменування", "Наименование"); } }

        /// <summary>
        /// Штрих-код
        /// </summary>
        public static string Barcode { get { return Lang.Text("Barcode", "Штрих-код", "Штрих-код"); } }

        /// <summary>
        /// Товар
        /// </summary>
        public static string WaresInfo { get { return Lang.Text("Wares info", "Товар", "Товар"); } }

        #region Новый товар

        /// <summary>
        /// Новый товар
        /// </summary>
        public static string Newproduct { get { return Lang.Text("New product", "Новий товар", "Новый товар"); } }

        /// <summary>
        /// Введите наименование
        /// </summary>
        public static string Enterthenameoftheproduct { get { return Lang.Text("Enter the name", "Введіть найменування", "Введите наименование"); } }

        /// <summary>
        /// Введите штрих-код
        /// </summary>
        public static string Enterthebarcodeofgoods { get { return Lang.Text("Enter the barcode", "Введіть штрих-код", "Введите штрих-код"); } }
        #endregion

        #endregion

        #region Чек и Печать

        /// <summary>
        /// QR-код чека
        /// </summary>
        public static string QR_codecheck { get { return Lang.Text("QR-code check", "QR-код чека", "QR-код чека"); } }

        /// <summary>
        /// Передать на Е-Mail
        /// </summary>
        public static string Transfertoe_mail { get { return Lang.Text("Transfer to e-mail", "Передати на Е-Mail", "Передать на Е-Mail"); } }

        /// <summary>
        /// Е-mail
        /// </summary>
        public static string E_mail { get { return Lang.Text("E-mail", "Е-Mail", "Е-Mail"); } }

        /// <summary>
        /// Печать
        /// </summary>
        public static string Print { get { return Lang.Text("Print", "Друк", "Печать"); } }

        /// <summary>
        /// SMS
        /// </summary>
        public static string SMS { get { return Lang.Text("SMS", "SMS", "SMS"); } }

        /// <summary>
        /// Передать в Viber
        /// </summary>
        public static string TransfertoViber { get { return Lang.Text("Transfer to Viber", "Передати в Viber", "Передать в Viber"); } }

        /// <summary>
        /// Viber
        /// </summary>
        public static string Viber { get { return Lang.Text("Viber", "Viber", "Viber"); } }

        /// <summary>
        /// Чек для покупателя
        /// </summary>
        public static string Checkforabuyer { get { return Lang.Text("Check for a buyer", "Чек для покупця", "Чек для покупателя"); } }

        /// <summary>
        /// КЭП
        /// </summary>
        public static string EDS { get { return Lang.Text("EDS", "КЕП", "КЭП"); } }

        /// <summary>
        /// Шлюз
        /// </summary>
        public static string Gateway { get { return Lang.Text("Gateway", "Шлюз", "Шлюз"); } }

        /// <summary>
        /// Получить сертификат КЭП
        /// </summary>
        public static string Obtainacertificatesignature { get { return Lang.Text("Obtain a certificate signature", "Отримати сертифікат КЕП", "Получить сертификат КЭП"); } }

        /// <summary>
        /// Получить список чеков
        /// </summary>
        public static string Getalistofchecks { get { return Lang.Text("Get a list of checks", "Отримати список чеків", "Получить список чеков"); } }

        /// <summary>
        /// Не указано
        /// </summary>
        public static string Notspecified { get { return Lang.Text("Not specified", "Не вказано", "Не указано"); } }

        /// <summary>
        /// Чек успешно занесен в реестр
        /// </summary>
        public static string Thecheckissuccessfullyenteredintheregister { get { return Lang.Text("The check is successfully entered in the register", "Чек успішно занесено до реєстру", "Чек успешно занесен в реестр"); } }

        /// <summary>
        /// Тел.
        /// </summary>
        public static string Tel { get { return Lang.Text("Tel.", "Тел.", "Тел."); } }

        /// <summary>
        /// Введите ваш адрес Е-Mail
        /// </summary>
        public static string Enteryouremailaddress { get { return Lang.Text("Enter your E-mail address", "Введіть вашу адресу E-mail", "Введите ваш адрес E-mail"); } }

        /// <summary>
        /// Введите номер телефона
        /// </summary>
        public static string Enterthephonenumber { get { return Lang.Text("Enter the phone number", "Введіть номер телефону", "Введите номер телефона"); } }

        /// <summary>
        /// Шлюз ГНС Украины
        /// </summary>
        public static string GatewayGFSUkraine { get { return Lang.Text("Gateway GFS Ukraine", "Шлюз ДПС України", "Шлюз ГНС Украины"); } }

        /// <summary>
        /// Введите адрес
        /// </summary>
        public static string Enteraddress { get { return Lang.Text("Enter address", "Введіть адресу", "Введите адрес"); } }
        #endregion

        #region Смена

        /// <summary>
        /// Фискализация подтверждена ГНСУ
        /// </summary>
        public static string FiscalizationconfirmedGFSU { get { return Lang.Text("Fiscalization confirmed GFSU", "Фіскалізація підтверджена ДПСУ", "Фискализация подтверждена ГНСУ"); } }


        /// <summary>
        /// Смена закрыта
        /// </summary>
        public static string TheShiftClosed { get { return Lang.Text("The shift is closed", "Зміну закрито", "Смену закрыто"); } }

        /// <summary>
        /// Введите код чека
        /// </summary>
        public static string Entercodecheck { get { return Lang.Text("Enter code check", "Введіть код чека", "Введите код чека"); } }

        /// <summary>
        /// Сканируйте QR-код чека
        /// </summary>
        public static string ScanQR_codecheck { get { return Lang.Text("Scan the QR-code check", "Скануйте QR-код чека", "Сканируйте QR-код чека"); } }

        /// <summary>
        /// Сканируйте QR-код чека
        /// </summary>
        public static string ScanQR_codecheck2 { get { return Lang.Text("Aim the camera so that the QR-code check register hit in the scanner", "Наведіть камеру так, щоб QR-код чека потрапив у поле сканера", "Наведите камеру так, чтобы QR-код чека попал в поле сканера"); } }

        /// <summary>
        /// Чек с сервера ГНСУ
        /// </summary>
        public static string CheckDFSU { get { return Lang.Text("Check DPSU", "Чек ДПСУ", "Чек ГНСУ"); } }
        #endregion

        #region Торговые точки, кассы

        /// <summary>
        /// Точки продажи
        /// </summary>
        public static string PointOfSale { get { return Lang.Text("Point of sale", "Точки продажу", "Точки продаж"); } }

        /// <summary>
        /// Кассы
        /// </summary>
        public static string Cashboxes { get { return Lang.Text("Cashbox", "Каси", "Кассы"); } }

        /// <summary>
        /// Каса
        /// </summary>
        public static string Cashbox { get { return Lang.Text("Cashbox", "Каса", "Каса"); } }

        /// <summary>
        /// Смена отрыта
        /// </summary>
        public static string OpenShift { get { return Lang.Text("Open shift", "Зміна відкрита", "Смена открыта"); } }

        /// <summary>
        /// Смена закрыта
        /// </summary>
        public static string CloseShift { get { return Lang.Text("Close shift", "Зміна закрита", "Смена закрыта"); } }

        /// <summary>
        /// Вы не можете выбрать эту кассу. На ней уже работает 
        /// </summary>
        public static string ForTheCashierAlreadyWorking { get { return Lang.Text("You can not choose this cash register. On it already works ", "Ви не можете обрати цю касу. На ній вже працює ", "Вы не можете выбрать эту кассу. На ней уже работает "); } }

        #endregion


        #region Сообщения вопросы и ответы

        /// <summary>
        /// Открыть смену?
        /// </summary>
        public static string OpenTheShiftDialog { get { return Lang.Text("Open the shift?", "Відкрити зміну?", "Открыть смену?"); } }

        /// <summary>
        /// Открыть смену
        /// </summary>
        public static string OpenTheShift { get { return Lang.Text("Open shift", "Відкрити зміну", "Открыть смену"); } }

        /// <summary>
        /// Закрыть смену
        /// </summary>
        public static string CloseTheShift { get { return Lang.Text("Close shift", "Закрити зміну", "Закрыть смену"); } }

        /// <summary>
        /// Сформировать Z-отчет и закрыть смену?
        /// </summary>
        public static string FormZReportAndCloseTheShift { get { return Lang.Text("Form a Z-report and close the shift?", "Сформувати Z-звіт і закрити зміну?", "Сформировать Z-отчет и закрыть смену?"); } }

        /// <summary>
        /// Сформировать Z-отчет и обнулить историю продаж?
        /// </summary>
        public static string FormZReportSalesHistory { get { return Lang.Text("Form a Z-report and reset the sales history?", "Сформувати Z-звіт і обнулити історію продажу?", "Сформировать Z-отчет и обнулить историю продаж?"); } }

        /// <summary>
        /// В журнале уже есть этот чек
        /// </summary>
        public static string JournalAlreadyHaveThisDocument { get { return Lang.Text("The journal already have this receipt", "У журналі вже є цей чек", "В журнале уже есть этот чек"); } }

        /// <summary>
        /// Фискальный номер РРО
        /// </summary>
        public static string RegistrarFiscalNumber { get { return Lang.Text("Registrar fiscal number: ", "Фіскальний номер РРО: ", "Фискальный номер РРО: "); } }

        /// <summary>
        /// Фискальный номер чека
        /// </summary>
        public static string DocumentFiscalNumber { get { return Lang.Text("Order fiscal number: ", "Фіскальний номер чека: ", "Фискальный номер чека: "); } }

        /// <summary>
        /// Открытие смены
        /// </summary>
        public static string OpeningShift { get { return Lang.Text("Opening shift", "Відкриття зміни", "Открытие смены"); } }

        /// <summary>
        /// Закрытие смены
        /// </summary>
        public static string ClosingShift { get { return Lang.Text("Closing the shift", "Закриття зміни", "Закрытие смены"); } }
        /// <summary>
        /// Товар уже находиться в списке номенклатуры
        /// </summary>
        public static string TheGoodsAreAlreadyOnTheListOfItems { get { return Lang.Text("The goods are already on the list of items", "Товар вже знаходитися в списку номенклатури", "Товар уже находиться в списке номенклатуры"); } }

        /// <summary>
        /// Фискальный чек не найден
        /// </summary>
        public static string FiscalCheckIsNotFound { get { return Lang.Text("A fiscal check is not found", "Фіскальний чек не знайдено", "Фискальный чек не найден"); } }

        /// <summary>
        /// Z-отчет не найден
        /// </summary>
        public static string ZReportIsNotFound { get { return Lang.Text("Z-report not found", "Z-звіт не знайдено", "Z-отчет не найден"); } }

        /// <summary>
        /// Сертификат действителен до {0}
        /// </summary>
        public static string CertDaysLeft { get { return Lang.Text("Valid untill {0}", "Дійсний до {0}", "Действителен до {0}"); } }

        /// <summary>
        /// Срок действия сертификата закончился
        /// </summary>
        public static string CertDaysExpired { get { return Lang.Text("Expired", "Термін дії закінчився", "Срок действия закончился"); } }

        /// <summary>
        /// Срок действия сертификата закончился
        /// </summary>
        public static string CertificateDaysExpired { get { return Lang.Text("Certificate expired", "Термін дії сертифіката закінчився", "Срок действия сертификата закончился"); } }

        /// <summary>
        /// Сертификат отправителя некорректный
        /// </summary>
        public static string SignerCertInvalid { get { return Lang.Text("Signer's certificate not valid'", "Сертифікат відправника некоректний", "Сертификат отправителя некорректный"); } }
        #endregion
    }
}
