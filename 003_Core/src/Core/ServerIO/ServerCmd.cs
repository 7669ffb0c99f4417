/*
 * Lists the command names the client sends to the server, together with the request encryption
 * modes, error levels and client message types used alongside them. A command member's name is
 * written into the request as text. Its spelling and case are therefore part of the protocol, and
 * renaming a member changes what the server receives.
 */
namespace Core.ServerIO
{
    /// <summary>
    /// Команды сервера; имя уходит в запрос как cmd=
    /// </summary>
    public enum ServerCmd
    {
        /// <summary>
        /// Each member goes out under its exact name, so pckeepalive and pcKeepAlive, or
        /// gettemplate and get_template, are different commands. Parsing a name back with
        /// ignoreCase cannot tell such pairs apart. Numeric values follow declaration order from 0,
        /// so inserting a member shifts the number of every later member. Only code that stores or
        /// compares the number is affected by such a shift.
        /// </summary>
        getbanks, test, tso, orginfo, getonlysoinfo, getallptncats, auth_el, getbalans_el, pay_el,
        ipay_confirm, getaccounts, getaccountsex, getpaysrctypes, getpayacctypes, setuseracnt, upduseracnt,
        setuseracntex, closeuseracnt, deluseracnt, getuseracnt, getuseracntsrv, getuseracntsrvex,
        getuserprvacnt, getprvs, getprvbankbranches, getprvaccounts, getprvaccountstate, getprvaccountstates,
        getprvaccountrequisites, getprvaccountallowed, openprvaccount, checkprvdocumentstatus, getprvdeposits,
        getprvdepositstate, getprvdepositproperties, getprvdepositallowed, openprvdeposit, getprvcredits,
        getprvcreditstate, getprvcreditproperties, getprvcreditpaymentschedule, payprv, getprvservicesforpay,
        getoperations, getmonthoperationstotal, getoperationrstwithplan, getmainjournaloperations,
        getlpannedoperations, addplannedoperations, getmissedplan, setplannedoperation, mergeplannedoperations,
        getpayarch, getpayanlyearoperation, getpayanlmonoperation, getpayanlmonsvcoperation, getpayminmaxdate,
        getincoperationrst, payincsvcoperationcash, getwaitterminaloperations, setoperation, getexchange,
        getoperationobjs, regprvaccount, getprvprofile, getprvaccountstatestr, registerclientrequest,
        getmyrequests, gethb, geteventlog, cleareventlog, gettarifs, getpartner, getpartnersum,
        getpartnertarif, getnote, getpartnerdetail, getpartneroffice, getpartnerfinresult, gethbname,
        gethbsurname, getserviceregions, recallteluser, confirmteluser, setuser, gethbkoatuu, gethbcountries,
        getkoatuuobl, getkoatuuoblreg, getkoatuuoblcity, getkoatuuoblstlm, getkoatuustlm, cert, registration,
        registrationmob, forgotpass, recallpassword, recallpasswordmob, confirmpasswordmob, config, countries,
        cashcatlist, findtransport, gettemplate, sendsms, getpassrule, getpassregex, getpasstools, getsvcgrps,
        reqcmp, getsvcforpaybygrp, certreq, getcertbyid, editcert, updatecertsign, gethbsuer, addDefLogin,
        /// <summary>
        /// keepAlive here, pckeepalive and pcKeepAlive are three separate members with three
        /// separate wire names.
        /// </summary>
        delDefLogin, getDefLogins, setSession, setPassword, syncStore, keepAlive, sendmail, senderror,
        ytsStore, ytsStoreMany, ytsUpdate, ytsRetrieveByDt, ytsRetrieveByID, ytsRetrieveByIDs, ytsDropByID,
        ytsDropByIDs, ytDropAllType, ytDropAll, find, railstationlocation, trains_full, prices, places_full,
        reserve_full, book_full, reservebook_full, reserv_cancel, pay_full, cancel_full, return_confirm,
        get_ticket, query, location, findcity, search, rules, book, validair, book_cancel, bay_flight,
        bay_cancel, getAviaTicket, findbussstations, cities, busses, seats, bookBus, cancelBookBus, buyBus,
        buyFullBus, getBusTicket, getadr, setapartment, getbill, getbills, delapart, arhive, getopinfo,
        p24auth, p24authsms, getmyservices, addmyservice, delmyservice, payservice, getproviders,
        getservicegroups, getservicesforpaybygrp, getservicelogo, getplnsvcbyuser, addplnsvc, updplnsvc,
        delplnsvc, deleteoperation, getservicesbygrp, getsvcorgforedit, getservicesforpaybyregion,
        getpayservicefields, getsvcorgforservice, checkservice, mcpcheckservice, mcppayservice, pay_mcp,
        ps2_getgroups, ps2_getgrouplogo, ps2_getservices, ps2_getoperstats, ps2_getcomments, ps2_setcomments,
        ps2_delcomments, transportcityes, querytransportnames, getstreetplaces, getstreets, getplaces,
        gettaxiregisters, find_taxi, findplace_taxi, gettaxiaddressbygps, addtaxiorder, gettaxiorderstatus,
        gettaxiorderdrivers, gettaxiorderinfo, gettaxiorderdriverphoto, gettaxiordercarphoto,
        rejectiontaxiorder, restarttaxiorder, settaxiorderdriver, gettaxiclientinfo, gettaxiloyalcardinfo,
        gettaxinoncashcardinfo, settaxiorderautosearchdrivers, gettaxiordercalculateonly, gettaxiproviderinfo,
        gettaxiorderlist, gettaxiorderpaymentconfirmation, paytaxi, gettaxiavailabledrivers, getdata, setdata,
        getstruct, getperiods, getpaydocs, getkey, getuserid, pcsetsession, pckeepalive, geturlcab,
        pcgetpersonorgs, pcgetpersoninfo, pcgetprkinfo, pcgetstginfo, pcgeteducationinfo, pcgetworkbookinfo,
        pcgetotpinfo, pcgetrltotinfo, pcgetrlinfo, pcgettblinfo, pcgetdatahint, pcgetprkentry, pcgetprktext,
        pcgetdictsinfo, pcgetloginfo, pcgetmatvalues, pcgetosvalues, pcgetinquiriestypes, pcgetinquiries,
        pcgetinquirie, pcaddinquirie, pcdelinquirie, pcgetrlhospitals, pcgetrltrips, pcgetreportslsthtml,
        pcgetreporthtml, gettrans, getstays, getcarriers, getroutes, getstaysroute, getroutesstay,
        gettransroute, getmultiroutes, getanyroutes, getsvcregions, getdogs, getsvcorgforregion,
        getwcforregion, getjekforregion, getwcdogs, getjekdogs, getdogbynum, adddog, deldog, getdogsext,
        getsrvorgs, getcabdata, getsrvstreets, getsrvhouses, getsrvflats, getinvoices, getcabinvoices,
        getinvoicesdetail, getinvoicesdetails, recalcinvoice, getcountervals, addcountervals, setcountervals,
        getextracts, getextractsfull, getservproviders, getservgroups, getservices, getstatements,
        getclaimtypes, gettaskspr, addtask, gettask, deltask, gethouses, getclaim, getappeals, postappeal,
        gethousebalance, gethousebalanceperiod, gethousesum, getsubsystems, getlocations, getlineworks,
        getworks, postbritezo, getinfocache, getinfoitemen, getinfoitemru, getinfoitemua, bank_init,
        bank_login, bank_getacclist, bank_gettranlist, bank_getserviceslist, bank_getserviceicon, bank_savedoc,
        bank_signdoc, bank_checkdoc, bank_pantoservice, bank_checkpantoservice, patgetcard, patinsertcard,
        patupdatecard, getallstaff, getdiagslist, getdiagdescription, gethospitalpatients,
        gethospitalpatientphoto, gethospitalschedule, gethospitalrecorded, gethospitalspec,
        gethospitalspectime, gethospitalpatientrecorded, sethospitalpatientrecorded,
        delhospitalpatientrecorded, getstationarycard, gethospitalflurography, gethospitalcancersurvey,
        gethospitalbcg, gethospitalreportslst, gethospitalreport, gethospitalreportslsthtml,
        gethospitalreporthtml, gethospitalillnessesofparents, gethospitaloperations, getinstrumentaldiagnostic,
        getinstrumentaldiagnosticimg, gethospitallab, anlsetsession, anlgetpersonal, anlgetanlhb,
        anlgetreportslsthtml, anlgetpersonalsubdiv, anlgetpersonallst, anlgetpersoninfo, anlgettimesheet,
        anlgetstginfo, anlgeteducationinfo, anlgetrltotinfo, anlgetotpinfo, anlgetprkinfo, anlgetrlinfo,
        anlgetdatahint, anlgetprkentry, anlgetprktext, anlgetrlhospitals, anlgetrltrips, anlgetpaydebt,
        anlgetpaydebtsubdiv, anlgetpaydebtlst, anlgetpaynalg, anlgetpaynalgsubdiv, anlgetpaynalglst, anlgettbl,
        anlgettblsubdiv, anlgettbllst, anlgetcorps, anlgetorgtotal, anlgetorgtotalsubdiv, anlgetorgtotallst,
        anlgetorgtotaldolglst, anlgetostotal, anlgetostotalgrp, anlgetostotalkof, anlgetostotalschuch,
        anlgetostotalpers, anlgetostotallst, anlgetcalculations, anlgetextracts, anlgetdogs, anlgetpurchases,
        anlgetpurchasesbyse, anlgetpurchasesbykag, anlgetdistributiontotal, anlgetestimatetotal,
        anlgetinventorietotal, anlgetinventorierest, anlgetinventories, anlgetinventorycards, anlgetreportslst,
        anlgetreport, anlgetreporthtml, anlgetreestr, anlpersonals, anlpersonalscash, anlpersonalscashbyfirm,
        anlpersonalscashbyfirmpdr, anlpersonalscfg, anlpersonalsregperiod, anlfinances, anlfinancescash,
        anlfinancescashbyfirm, anlfindpersonals, anlgetfindspr, anlfindfins, anlgetpdrhb, anlgetkga,
        getuserdocs, getuserdoc, adduserdoc, upduserdoc, deluserdoc, setuserdocpage, deluserdocpage,
        getuserdocpage, getbidorgs, getbids, getbiddocs, savebid, delbid, submitbid, reviewbidstatus,
        /// <summary>
        /// Members appended after the last one keep every earlier member's number unchanged.
        /// </summary>
        setbidstt, mrkfindbynm, mrkfindbybarcode, ping, pcKeepAlive, auth, get_template, email
    }

    /// <summary>
    /// Способ передачи параметров; имена scrypt и zcrypt уходят в запрос как имена полей
    /// </summary>
    public enum EncryptRequestType
    {
        /// <summary>
        /// none is 0, which is also the value of any unset field of this type.
        /// </summary>
        none,
        /// <summary>
        /// An alias with the same value 0, so converting 0 back to a name may give either none or
        /// notcrypt. Compare by value, not by ToString.
        /// </summary>
        notcrypt = none,
        /// <summary>
        /// These names are sent as field names, so renaming scrypt or zcrypt changes the request
        /// format.
        /// </summary>
        scrypt,
        zcrypt,
        asymetric
    }

    /// <summary>
    /// Internal is 0, so an unset ErrorLevel reads as Internal.
    /// </summary>
    public enum ErrorLevel
    {
        Internal,
        ServerInternal,
        ServerExternal
    }

    public enum ClientMsgType
    {
        /// <summary>
        /// The single member has the value 0, which is also the default of an unset field.
        /// </summary>
        FinishPayDelay
    }
}
