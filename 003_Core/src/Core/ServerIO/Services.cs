/*
 * Maps each ServerCmd value to the address its request is sent to. URL reads the base address from
 * Config.Values under "ServerURL" on every call and appends a relative service path. Commands
 * stacked under one set of case labels therefore get the same string, and the command name never
 * appears in the result. Salary commands use a second base, "ServerURL1". A few commands return
 * fixed absolute addresses, and any command not listed gets an empty string.
 */
using Core.Logging;

namespace Core.ServerIO
{
    /// <summary>
    /// Конвертор комманд для приложения в URL адреса для запросов к данным на сервер
    /// </summary>
    public static class Services
    {
        /// <summary>
        /// Конвертур комманд в URL адреса
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static string URL(ServerCmd cmd)
        {
            // The base is read and cast before the switch, so even commands that ignore it depend
            // on the "ServerURL" entry being a string. Paths are appended without a separator, so
            // the base must end with a slash: a base of "X/" yields "X/App/DB/Service". A null
            // stored value still casts, and the result is then only the relative path, such as
            // "App/DB/Service".
            var serverURL = (string)Config.Values["ServerURL"];

            // C# allows each enum value in only one case label of a switch, so moving a command to
            // another endpoint means deleting it from its current group first. Stacked labels
            // share the single return below them, and each group ends in a return, so nothing
            // falls through into the next group.
            switch (cmd)
            {
                // getbanks is the only command on App/Partner/Service. test returns the base
                // itself, so with a base of "X/" its result is just "X/".
                case ServerCmd.getbanks: return serverURL + "App/Partner/Service";
                case ServerCmd.test: return serverURL;

                // These commands share App/OrgSrv/Service. The bank group further down uses the
                // deeper App/OrgSrv/BNK/Service, which is a different string.
                case ServerCmd.tso:
                case ServerCmd.orginfo:
                case ServerCmd.getonlysoinfo:
                case ServerCmd.getallptncats:
                case ServerCmd.auth_el:
                case ServerCmd.getbalans_el:
                case ServerCmd.pay_el:
                case ServerCmd.ipay_confirm:
                   return serverURL + "App/OrgSrv/Service";

                    #region Счета
                // This group and the next both resolve to App/Accounting/Service. They are split
                // by region only, so a command from either produces an identical address.
                case ServerCmd.getaccounts:
                case ServerCmd.getaccountsex:
                case ServerCmd.getpaysrctypes:
                case ServerCmd.getpayacctypes:
                case ServerCmd.setuseracnt:
                case ServerCmd.upduseracnt:
                case ServerCmd.setuseracntex:
                case ServerCmd.closeuseracnt:
                case ServerCmd.deluseracnt:
                case ServerCmd.getuseracnt:
                case ServerCmd.getuseracntsrv:
                case ServerCmd.getuseracntsrvex:
                case ServerCmd.getuserprvacnt:
                case ServerCmd.getprvs:
                case ServerCmd.getprvbankbranches:
                case ServerCmd.getprvaccounts:
                case ServerCmd.getprvaccountstate:
                case ServerCmd.getprvaccountstates:
                case ServerCmd.getprvaccountrequisites:
                case ServerCmd.getprvaccountallowed:
                case ServerCmd.openprvaccount:
                case ServerCmd.checkprvdocumentstatus:
                case ServerCmd.getprvdeposits:
                case ServerCmd.getprvdepositstate:
                case ServerCmd.getprvdepositproperties:
                case ServerCmd.getprvdepositallowed:
                case ServerCmd.openprvdeposit:
                case ServerCmd.getprvcredits:
                case ServerCmd.getprvcreditstate:
                case ServerCmd.getprvcreditproperties:
                case ServerCmd.getprvcreditpaymentschedule:
                case ServerCmd.payprv:
                case ServerCmd.getprvservicesforpay:
                    return serverURL + "App/Accounting/Service";
                #endregion Счета

                #region Журнал операций
                // Same App/Accounting/Service result as the previous group; moving a command
                // between these two groups changes nothing.
                case ServerCmd.getoperations:
                case ServerCmd.getmonthoperationstotal:
                case ServerCmd.getoperationrstwithplan:
                case ServerCmd.getmainjournaloperations:
                case ServerCmd.getlpannedoperations:
                case ServerCmd.addplannedoperations:
                case ServerCmd.getmissedplan:
                case ServerCmd.setplannedoperation:
                case ServerCmd.mergeplannedoperations:
                case ServerCmd.getpayarch:
                case ServerCmd.getpayanlyearoperation:
                case ServerCmd.getpayanlmonoperation:
                case ServerCmd.getpayanlmonsvcoperation:
                case ServerCmd.getpayminmaxdate:
                case ServerCmd.getincoperationrst:
                case ServerCmd.payincsvcoperationcash:
                case ServerCmd.getwaitterminaloperations:
                case ServerCmd.setoperation:
                case ServerCmd.getexchange:
                case ServerCmd.getoperationobjs:
                case ServerCmd.regprvaccount:
                case ServerCmd.getprvprofile:
                case ServerCmd.getprvaccountstatestr:
                    return serverURL + "App/Accounting/Service";
                #endregion Журнал операций

                #region Чат с банком
                // Only these two commands use App/BankRequest/Service.
                case ServerCmd.registerclientrequest:
                case ServerCmd.getmyrequests:
                    return serverURL + "App/BankRequest/Service";
                #endregion Чат с банком

                #region База данных
                // App/DB/Service is also returned for the three ps2_ comment commands further
                // down, so both groups reach one endpoint.
                case ServerCmd.gethb:
                case ServerCmd.geteventlog:
                case ServerCmd.cleareventlog:
                case ServerCmd.gettarifs:
                case ServerCmd.getpartner:
                case ServerCmd.getpartnersum:
                case ServerCmd.getpartnertarif:
                case ServerCmd.getnote:
                case ServerCmd.getpartnerdetail:
                case ServerCmd.getpartneroffice:
                case ServerCmd.getpartnerfinresult:
                case ServerCmd.gethbname:
                case ServerCmd.gethbsurname:
                case ServerCmd.getserviceregions:
                case ServerCmd.recallteluser:
                case ServerCmd.confirmteluser:
                case ServerCmd.setuser:
                case ServerCmd.gethbkoatuu:
                case ServerCmd.gethbcountries:
                case ServerCmd.getkoatuuobl:
                case ServerCmd.getkoatuuoblreg:
                case ServerCmd.getkoatuuoblcity:
                case ServerCmd.getkoatuuoblstlm:
                case ServerCmd.getkoatuustlm:
                    return serverURL + "App/DB/Service";
                #endregion База данных

                #region Личный профиль
                // Every command in this group, from cert through gethbsuer, resolves to
                // App/YT/Service.
                case ServerCmd.cert:
                case ServerCmd.registration:
                case ServerCmd.registrationmob:
                case ServerCmd.forgotpass:
                case ServerCmd.recallpassword:
                case ServerCmd.recallpasswordmob:
                case ServerCmd.confirmpasswordmob:
                case ServerCmd.config:
                case ServerCmd.countries:
                case ServerCmd.cashcatlist:
                case ServerCmd.findtransport:
                case ServerCmd.gettemplate:
                case ServerCmd.sendsms:
                case ServerCmd.getpassrule:
                case ServerCmd.getpassregex:
                case ServerCmd.getpasstools:
                case ServerCmd.getsvcgrps:
                case ServerCmd.reqcmp:
                case ServerCmd.getsvcforpaybygrp:
                case ServerCmd.certreq:
                case ServerCmd.getcertbyid:
                case ServerCmd.editcert:
                case ServerCmd.updatecertsign:
                case ServerCmd.gethbsuer:
                    return serverURL + "App/YT/Service";
                #endregion Личный профиль

                #region Клиенсткие данные
                // App/ClientData/Service serves this group, including all the yts and yt storage
                // commands.
                case ServerCmd.addDefLogin:
                case ServerCmd.delDefLogin:
                case ServerCmd.getDefLogins:
                case ServerCmd.setSession:
                case ServerCmd.setPassword:
                case ServerCmd.syncStore:
                case ServerCmd.keepAlive:
                case ServerCmd.sendmail:
                case ServerCmd.senderror:
                case ServerCmd.ytsStore:
                case ServerCmd.ytsStoreMany:
                case ServerCmd.ytsUpdate:
                case ServerCmd.ytsRetrieveByDt:
                case ServerCmd.ytsRetrieveByID:
                case ServerCmd.ytsRetrieveByIDs:
                case ServerCmd.ytsDropByID:
                case ServerCmd.ytsDropByIDs:
                case ServerCmd.ytDropAllType:
                case ServerCmd.ytDropAll:
                    return serverURL + "App/ClientData/Service";
                #endregion Клиенсткие данные

                #region Железная дорога
                // Several areas split into an Autocomplete path and a Service path under one
                // folder. Here find and railstationlocation go to App/Railway/Autocomplete, while
                // the group below goes to App/Railway/Service. The same split appears for
                // App/TetrisAero, App/Bus and App/CityTransport.
                case ServerCmd.find:
                case ServerCmd.railstationlocation:
                    return serverURL + "App/Railway/Autocomplete";

                case ServerCmd.trains_full:
                case ServerCmd.prices:
                case ServerCmd.places_full:
                case ServerCmd.reserve_full:
                case ServerCmd.book_full:
                case ServerCmd.reservebook_full:
                case ServerCmd.reserv_cancel:
                case ServerCmd.pay_full:
                case ServerCmd.cancel_full:
                case ServerCmd.return_confirm:
                case ServerCmd.get_ticket:
                    return serverURL + "App/Railway/Service";
                #endregion Железная дорога

                #region Авиа 
                case ServerCmd.query:
                case ServerCmd.location:
                case ServerCmd.findcity:
                    return serverURL + "App/TetrisAero/Autocomplete";

                // The remaining commands of this area go to App/TetrisAero/Service rather than the
                // Autocomplete path above.
                case ServerCmd.search:
                case ServerCmd.rules:
                case ServerCmd.book:
                case ServerCmd.validair:
                case ServerCmd.book_cancel:
                case ServerCmd.bay_flight:
                case ServerCmd.bay_cancel:
                case ServerCmd.getAviaTicket:
                    return serverURL + "App/TetrisAero/Service";
                #endregion Авиа

                #region Автобус
                // findbussstations is the only command on App/Bus/Autocomplete; every other bus
                // command uses App/Bus/Service below.
                case ServerCmd.findbussstations:
                    return serverURL + "App/Bus/Autocomplete";

                case ServerCmd.cities:
                case ServerCmd.busses:
                case ServerCmd.seats:
                case ServerCmd.bookBus:
                case ServerCmd.cancelBookBus:
                case ServerCmd.buyBus:
                case ServerCmd.buyFullBus:
                case ServerCmd.getBusTicket:
                    return serverURL + "App/Bus/Service";
                #endregion Автобус

                #region Коммунальное хозяйство
                // App/Municipal/Service is returned by three separate groups: this one, the three
                // mcp commands and the long group starting with getsvcregions further down.
                case ServerCmd.getadr:
                case ServerCmd.setapartment:
                case ServerCmd.getbill:
                case ServerCmd.getbills:
                case ServerCmd.delapart:
                case ServerCmd.arhive:
                case ServerCmd.getopinfo:
                    return serverURL + "App/Municipal/Service";
                #endregion Коммунальное хозяйство

                #region Банк Привата
                // The path segment here is BANK, distinct from the BNK segment used under
                // App/OrgSrv for the bank_ commands.
                case ServerCmd.p24auth:
                case ServerCmd.p24authsms:
                    return serverURL + "App/BANK/Service";
                #endregion Банк Привата

                #region Оплата услуг
                // App/PayServices/Service is also returned by the four ps2_ group and service
                // commands below.
                case ServerCmd.getmyservices:
                case ServerCmd.addmyservice:
                case ServerCmd.delmyservice:
                case ServerCmd.payservice:
                case ServerCmd.getproviders:
                case ServerCmd.getservicegroups:
                case ServerCmd.getservicesforpaybygrp:
                case ServerCmd.getservicelogo:
                case ServerCmd.getplnsvcbyuser:
                case ServerCmd.addplnsvc:
                case ServerCmd.updplnsvc:
                case ServerCmd.delplnsvc:
                case ServerCmd.deleteoperation:
                case ServerCmd.getservicesbygrp:
                case ServerCmd.getsvcorgforedit:
                case ServerCmd.getservicesforpaybyregion:
                case ServerCmd.getpayservicefields:
                case ServerCmd.getsvcorgforservice:
                case ServerCmd.checkservice:
                    return serverURL + "App/PayServices/Service";
                #endregion Оплата услуг

                #region МЦП
                // The three mcp commands share the App/Municipal/Service string with the group
                // above.
                case ServerCmd.mcpcheckservice:
                case ServerCmd.mcppayservice:
                case ServerCmd.pay_mcp:
                    return serverURL + "App/Municipal/Service";
                #endregion МЦП

                #region Мои платежки
                case ServerCmd.ps2_getgroups:
                case ServerCmd.ps2_getgrouplogo:
                case ServerCmd.ps2_getservices:
                case ServerCmd.ps2_getoperstats:
                    return serverURL + "App/PayServices/Service";
                #endregion Мои платежки

                #region Мои комментарии
                // These ps2_ comment commands return App/DB/Service, not the
                // App/PayServices/Service used by the other ps2_ commands just above.
                case ServerCmd.ps2_getcomments:
                case ServerCmd.ps2_setcomments:
                case ServerCmd.ps2_delcomments:
                    return serverURL + "App/DB/Service";
                #endregion Мои комментарии

                #region Городской транспорт
                // transportcityes and querytransportnames go to the Autocomplete path. The three
                // street and place commands go to App/CityTransport/Service, which the later
                // gettrans group also returns.
                case ServerCmd.transportcityes:
                case ServerCmd.querytransportnames:
                    return serverURL + "App/CityTransport/Autocomplete";
                case ServerCmd.getstreetplaces:
                case ServerCmd.getstreets:
                case ServerCmd.getplaces:
                    return serverURL + "App/CityTransport/Service";
                #endregion Городской транспорт

                #region Такси
                case ServerCmd.gettaxiregisters:
                case ServerCmd.find_taxi:
                case ServerCmd.findplace_taxi:
                case ServerCmd.gettaxiaddressbygps:
                case ServerCmd.addtaxiorder:
                case ServerCmd.gettaxiorderstatus:
                case ServerCmd.gettaxiorderdrivers:
                case ServerCmd.gettaxiorderinfo:
                case ServerCmd.gettaxiorderdriverphoto:
                case ServerCmd.gettaxiordercarphoto:
                case ServerCmd.rejectiontaxiorder:
                case ServerCmd.restarttaxiorder:
                case ServerCmd.settaxiorderdriver:
                case ServerCmd.gettaxiclientinfo:
                case ServerCmd.gettaxiloyalcardinfo:
                case ServerCmd.gettaxinoncashcardinfo:
                case ServerCmd.settaxiorderautosearchdrivers:
                case ServerCmd.gettaxiordercalculateonly:
                case ServerCmd.gettaxiproviderinfo:
                case ServerCmd.gettaxiorderlist:
                case ServerCmd.gettaxiorderpaymentconfirmation:
                case ServerCmd.paytaxi:
                case ServerCmd.gettaxiavailabledrivers:
                    return serverURL + "App/Taxi/Service";

                #endregion Такси

                #region Заработная плата
                case ServerCmd.getdata:
                case ServerCmd.setdata:
                case ServerCmd.getstruct:
                case ServerCmd.getperiods:
                case ServerCmd.getpaydocs:
                case ServerCmd.getkey:
                case ServerCmd.getuserid:
                    // This is the only group built from "ServerURL1" instead of the base read
                    // before the switch. That entry is read and cast here only when one of these
                    // commands is passed, and it needs the same trailing slash: a value of "Y/"
                    // gives "Y/App/Salary/Service".
                    return (string)Config.Values["ServerURL1"] + "App/Salary/Service";
                #endregion Заработная плата

                #region Пациентский кабинет
                case ServerCmd.pcsetsession:
                case ServerCmd.pckeepalive:
                case ServerCmd.geturlcab:
                case ServerCmd.pcgetpersonorgs:
                case ServerCmd.pcgetpersoninfo:
                case ServerCmd.pcgetprkinfo:
                case ServerCmd.pcgetstginfo:
                case ServerCmd.pcgeteducationinfo:
                case ServerCmd.pcgetworkbookinfo:
                case ServerCmd.pcgetotpinfo:
                case ServerCmd.pcgetrltotinfo:
                case ServerCmd.pcgetrlinfo:
                case ServerCmd.pcgettblinfo:
                case ServerCmd.pcgetdatahint:
                case ServerCmd.pcgetprkentry:
                case ServerCmd.pcgetprktext:
                case ServerCmd.pcgetdictsinfo:
                case ServerCmd.pcgetloginfo:
                case ServerCmd.pcgetmatvalues:
                case ServerCmd.pcgetosvalues:
                case ServerCmd.pcgetinquiriestypes:
                case ServerCmd.pcgetinquiries:
                case ServerCmd.pcgetinquirie:
                case ServerCmd.pcaddinquirie:
                case ServerCmd.pcdelinquirie:
                case ServerCmd.pcgetrlhospitals:
                case ServerCmd.pcgetrltrips:
                case ServerCmd.pcgetreportslsthtml:
                case ServerCmd.pcgetreporthtml:
                    // The pc-prefixed commands and geturlcab resolve to App/PCab/Service, apart
                    // from the hospital and card commands on App/Medicine/Service further down.
                    return serverURL + "App/PCab/Service";
                #endregion Пациентский кабинет

                #region YourTransport
                // Returns App/CityTransport/Service, the same string as getstreets, getplaces and
                // getstreetplaces above.
                case ServerCmd.gettrans:
                case ServerCmd.getstays:
                case ServerCmd.getcarriers:
                case ServerCmd.getroutes:
                case ServerCmd.getstaysroute:
                case ServerCmd.getroutesstay:
                case ServerCmd.gettransroute:
                case ServerCmd.getmultiroutes:
                case ServerCmd.getanyroutes:
                    return serverURL + "App/CityTransport/Service";
                #endregion YourTransport 

                #region Ыгеиду

                // The largest group on App/Municipal/Service; it produces exactly the same address
                // as the two earlier Municipal groups.
                case ServerCmd.getsvcregions:
                case ServerCmd.getdogs:
                case ServerCmd.getsvcorgforregion:
                case ServerCmd.getwcforregion:
                case ServerCmd.getjekforregion:
                case ServerCmd.getwcdogs:
                case ServerCmd.getjekdogs:
                case ServerCmd.getdogbynum:
                case ServerCmd.adddog:
                case ServerCmd.deldog:
                case ServerCmd.getdogsext:
                case ServerCmd.getsrvorgs:
                case ServerCmd.getcabdata:
                case ServerCmd.getsrvstreets:
                case ServerCmd.getsrvhouses:
                case ServerCmd.getsrvflats:
                case ServerCmd.getinvoices:
                case ServerCmd.getcabinvoices:
                case ServerCmd.getinvoicesdetail:
                case ServerCmd.getinvoicesdetails:
                case ServerCmd.recalcinvoice:
                case ServerCmd.getcountervals:
                case ServerCmd.addcountervals:
                case ServerCmd.setcountervals:
                case ServerCmd.getextracts:
                case ServerCmd.getextractsfull:
                case ServerCmd.getservproviders:
                case ServerCmd.getservgroups:
                case ServerCmd.getservices:
                case ServerCmd.getstatements:
                case ServerCmd.getclaimtypes:
                case ServerCmd.gettaskspr:
                case ServerCmd.addtask:
                case ServerCmd.gettask:
                case ServerCmd.deltask:
                case ServerCmd.gethouses:
                case ServerCmd.getclaim:
                case ServerCmd.getappeals:
                case ServerCmd.postappeal:
                case ServerCmd.gethousebalance:
                case ServerCmd.gethousebalanceperiod:
                case ServerCmd.gethousesum:
                    return serverURL + "App/Municipal/Service";
                #endregion Ыгеиду

                #region Диспетчер
                case ServerCmd.getsubsystems:
                case ServerCmd.getlocations:
                case ServerCmd.getlineworks:
                case ServerCmd.getworks:
                    // Only these four commands use App/Dispetcher/Service.
                    return serverURL + "App/Dispetcher/Service";
                #endregion Диспетчер

                #region Терминал самообслуживания

                case ServerCmd.postbritezo:
                    // Fixed in the code and independent of both configured bases, so changing
                    // "ServerURL" does not move it. Unlike the information addresses below, it has
                    // no trailing slash.
                    return @"http://selfservice.terminal.example/api/v1.0";

                #endregion

                #region Информационный центр

                // The four information addresses are also fixed and end with a slash. getinfocache
                // uses a changelist path, while the three item commands use a textjson path, each
                // under its own language segment. The language comes from the command, not from
                // the current UI language.
                case ServerCmd.getinfocache:
                    return "http://info.example/uk/info/changelist/";

                case ServerCmd.getinfoitemen:
                    return "http://info.example/en/info/textjson/";

                case ServerCmd.getinfoitemru:
                    return "http://info.example/ru/info/textjson/";

                case ServerCmd.getinfoitemua:
                    return "http://info.example/ua/info/textjson/";
                #endregion

                #region Банк
                case ServerCmd.bank_init:
                case ServerCmd.bank_login:
                case ServerCmd.bank_getacclist:
                case ServerCmd.bank_gettranlist:
                case ServerCmd.bank_getserviceslist:
                case ServerCmd.bank_getserviceicon:
                case ServerCmd.bank_savedoc:
                case ServerCmd.bank_signdoc:
                case ServerCmd.bank_checkdoc:
                case ServerCmd.bank_pantoservice:
                case ServerCmd.bank_checkpantoservice:
                    // The deeper path App/OrgSrv/BNK/Service keeps the bank_ commands apart from
                    // the App/OrgSrv/Service group near the top.
                    return serverURL + "App/OrgSrv/BNK/Service";
                #endregion

                #region ФЗ - Пациентский кабинет
                case ServerCmd.patgetcard:
                case ServerCmd.patinsertcard:
                case ServerCmd.patupdatecard:
                case ServerCmd.getallstaff:
                case ServerCmd.getdiagslist:
                case ServerCmd.getdiagdescription:
                case ServerCmd.gethospitalpatients:
                case ServerCmd.gethospitalpatientphoto:
                case ServerCmd.gethospitalschedule:
                case ServerCmd.gethospitalrecorded:
                case ServerCmd.gethospitalspec:
                case ServerCmd.gethospitalspectime:
                case ServerCmd.gethospitalpatientrecorded:
                case ServerCmd.sethospitalpatientrecorded:
                case ServerCmd.delhospitalpatientrecorded:
                case ServerCmd.getstationarycard:
                case ServerCmd.gethospitalflurography:
                case ServerCmd.gethospitalcancersurvey:
                case ServerCmd.gethospitalbcg:
                case ServerCmd.gethospitalreportslst:
                case ServerCmd.gethospitalreport:
                case ServerCmd.gethospitalreportslsthtml:
                case ServerCmd.gethospitalreporthtml:
                case ServerCmd.gethospitalillnessesofparents:
                case ServerCmd.gethospitaloperations:
                case ServerCmd.getinstrumentaldiagnostic:
                case ServerCmd.getinstrumentaldiagnosticimg:
                case ServerCmd.gethospitallab:
                    // These card, staff, diagnosis and hospital commands all resolve to
                    // App/Medicine/Service.
                    return serverURL + "App/Medicine/Service";
                #endregion ФЗ - Пациентский кабинет

                #region Анатилическая система
                case ServerCmd.anlsetsession:
                case ServerCmd.anlgetpersonal:
                case ServerCmd.anlgetanlhb:
                case ServerCmd.anlgetreportslsthtml:
                case ServerCmd.anlgetpersonalsubdiv:
                case ServerCmd.anlgetpersonallst:
                case ServerCmd.anlgetpersoninfo:
                case ServerCmd.anlgettimesheet:
                case ServerCmd.anlgetstginfo:
                case ServerCmd.anlgeteducationinfo:
                case ServerCmd.anlgetrltotinfo:
                case ServerCmd.anlgetotpinfo:
                case ServerCmd.anlgetprkinfo:
                case ServerCmd.anlgetrlinfo:
                case ServerCmd.anlgetdatahint:
                case ServerCmd.anlgetprkentry:
                case ServerCmd.anlgetprktext:
                case ServerCmd.anlgetrlhospitals:
                case ServerCmd.anlgetrltrips:
                case ServerCmd.anlgetpaydebt:
                case ServerCmd.anlgetpaydebtsubdiv:
                case ServerCmd.anlgetpaydebtlst:
                case ServerCmd.anlgetpaynalg:
                case ServerCmd.anlgetpaynalgsubdiv:
                case ServerCmd.anlgetpaynalglst:
                case ServerCmd.anlgettbl:
                case ServerCmd.anlgettblsubdiv:
                case ServerCmd.anlgettbllst:
                case ServerCmd.anlgetcorps:
                case ServerCmd.anlgetorgtotal:
                case ServerCmd.anlgetorgtotalsubdiv:
                case ServerCmd.anlgetorgtotallst:
                case ServerCmd.anlgetorgtotaldolglst:
                case ServerCmd.anlgetostotal:
                case ServerCmd.anlgetostotalgrp:
                case ServerCmd.anlgetostotalkof:
                case ServerCmd.anlgetostotalschuch:
                case ServerCmd.anlgetostotalpers:
                case ServerCmd.anlgetostotallst:
                case ServerCmd.anlgetcalculations:
                case ServerCmd.anlgetextracts:
                case ServerCmd.anlgetdogs:
                case ServerCmd.anlgetpurchases:
                case ServerCmd.anlgetpurchasesbyse:
                case ServerCmd.anlgetpurchasesbykag:
                case ServerCmd.anlgetdistributiontotal:
                case ServerCmd.anlgetestimatetotal:
                case ServerCmd.anlgetinventorietotal:
                case ServerCmd.anlgetinventorierest:
                case ServerCmd.anlgetinventories:
                case ServerCmd.anlgetinventorycards:
                case ServerCmd.anlgetreportslst:
                case ServerCmd.anlgetreport:
                case ServerCmd.anlgetreporthtml:
                case ServerCmd.anlgetreestr:
                case ServerCmd.anlpersonals:
                case ServerCmd.anlpersonalscash:
                case ServerCmd.anlpersonalscashbyfirm:
                case ServerCmd.anlpersonalscashbyfirmpdr:
                case ServerCmd.anlpersonalscfg:
                case ServerCmd.anlpersonalsregperiod:
                case ServerCmd.anlfinances:
                case ServerCmd.anlfinancescash:
                case ServerCmd.anlfinancescashbyfirm:
                case ServerCmd.anlfindpersonals:
                case ServerCmd.anlgetfindspr:
                case ServerCmd.anlfindfins:
                case ServerCmd.anlgetpdrhb:
                case ServerCmd.anlgetkga:
                    // All anl-prefixed commands resolve to App/Municipal/AnalyticalSystem/Service.
                    // That path sits under Municipal but is a different string from
                    // App/Municipal/Service.
                    return serverURL + "App/Municipal/AnalyticalSystem/Service";
                #endregion Анатилическая система

                #region Пользовательские документы
                case ServerCmd.getuserdocs:
                case ServerCmd.getuserdoc:
                case ServerCmd.adduserdoc:
                case ServerCmd.upduserdoc:
                case ServerCmd.deluserdoc:
                case ServerCmd.setuserdocpage:
                case ServerCmd.deluserdocpage:
                case ServerCmd.getuserdocpage:
                case ServerCmd.getbidorgs:
                case ServerCmd.getbids:
                case ServerCmd.getbiddocs:
                case ServerCmd.savebid:
                case ServerCmd.delbid:
                case ServerCmd.submitbid:
                case ServerCmd.reviewbidstatus:
                case ServerCmd.setbidstt:
                    // User document commands and bid commands together resolve to
                    // App/Persons/Service.
                    return serverURL + "App/Persons/Service";
                #endregion Пользовательские документы

                #region Справедливые цены на лекарства
                case ServerCmd.mrkfindbynm:
                case ServerCmd.mrkfindbybarcode:
                    // Only the two mrk lookups use App/Market/Service.
                    return serverURL + "App/Market/Service";
                #endregion Справедливые цены на лекарства
            }

            // Reached for any ServerCmd value that no case lists, including values added to the
            // enum later. The result is an empty string rather than the base or an exception, so a
            // new command must be added to a group above to get an address.
            return string.Empty;
        }

    }
}
