/*
 * Persists fiscal documents (checks, Z-reports) and offline session data through ServerStore,
 * where each record is addressed by the store ID kept in idData. It also answers queries about the
 * current cash register, using two sources. Store lookups scan every stored CHECK or ZREP,
 * deserialize each one, copy the store ID into idData, then filter by offline session, cash
 * register and order number. History queries work on the in-memory
 * POSTerminalService.HistoryChecks and NomenclatureWares, filtered by the register's local number.
 * Both kinds of query find the current shift from the latest OpenShift and CloseShift dates.
 * SaveCheck writes to the store and to HistoryChecks, so the history-based queries see a new check
 * straight away.
 */
using CryptoIO;
using Core;
using Core.DataIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Logic.POSTerminal
{
    public static class Store
    {
        public static void SaveOfflineData(OfflineSessionData oData)
        {
            // An idData of 0 marks data that has never been stored: it is added and given its new
            // ID; anything else is updated in place.
            if (oData.idData != 0)
            {
                ServerStore.updData(oData.Item);
            }
            else
            {
                oData.idData = ServerStore.addData(oData, StoreType.OFLSSESSION);
            }

        }

        public static void DeleteCheck(long idData)
        {
            // The callback ignores the result, so a failed delete is not reported to the caller.
            ServerStore.delData((bool res, StoreData data) => { return; }, idData);
        }

        public static long SaveCheck(CHECK check)
        {
            // The store ID is assigned before the check goes into HistoryChecks, so the history
            // entry already carries its idData.
            check.idData = ServerStore.addData(check, StoreType.CHECK);
            POSTerminalService.HistoryChecks.Add(check);
                           
            return check.idData;
        }

        public static void UpdateCheck(CHECK check)
        {
            ServerStore.updData(check.Item);
        }        
        public static void UpdateZRep(ZREP zRep)
        {
            ServerStore.updData(zRep.Item);
        }

        public static CHECK GetCheck(long idData)
        {
            StoreData sdata = ServerStore.getData(idData);
            // Only the first returned record is examined, and it must be a CHECK with data;
            // anything else yields null.
            if (sdata.Count > 0 && sdata[0].RTYPE == StoreType.CHECK && sdata[0].data != null)
            {
                CHECK check = (CHECK)sdata[0][typeof(CHECK)];              
                check.idData = sdata[0].ID;

                return check;
            }

            return null;
        }

        public static CHECK GetCheck(POSCheckDocumentType type, long offlineSessionId)
        {
            // Returns the first matching check in store order, so when several checks of one type
            // share a session, later ones are not reached.
            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.CHECKHEAD.DOCTYPE == (int)type && check.OFLSID == offlineSessionId)
                        {
                            return check;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts every check of the session, whatever its type or cash register.
        /// </summary>
        public static long GetOfflineCheckCount(long offlineSessionId)
        {
            int res = 0;
            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        if (check.OFLSID == offlineSessionId)
                        {
                            res++;
                        }
                    }
                }
            }

            return res;
        }

        public static byte[] GetCheckXML(long orderNum)
        {
            // A null offline session id is matched as 0; the register is matched by the string
            // form of its fiscal number.
            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            string cashNum = POSTerminalService.CashRegisterItem.NumFiscal.ToString();

            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.OFLSID == offlineSessionId.GetValueOrDefault() && check.CHECKHEAD.ORDERNUM == orderNum && check.CHECKHEAD.CASHREGISTERNUM == cashNum)
                        {
                            return check.XML;
                        }
                    }
                }
            }

            return null;
        }

        public static CHECK GetCheckByOrderNum(long orderNum)
        {
            // Uses the same filters as GetCheckXML but returns the whole check with its idData
            // set.
            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            string cashNum = POSTerminalService.CashRegisterItem.NumFiscal.ToString();

            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.OFLSID == offlineSessionId.GetValueOrDefault() && check.CHECKHEAD.ORDERNUM == orderNum && check.CHECKHEAD.CASHREGISTERNUM == cashNum)
                        {
                            return check;
                        }
                    }
                }
            }

            return null;
        }

        public static byte[] GetZRepXML(long orderNum)
        {
            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            string cashNum = POSTerminalService.CashRegisterItem.NumFiscal.ToString();

            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.ZREP });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        ZREP zRep = (ZREP)item[typeof(ZREP)];
                        zRep.idData = item.ID;
                        // Here the session id is compared as a nullable value, not through
                        // GetValueOrDefault as in the check lookups.
                        if (zRep.OFLSID == offlineSessionId && zRep.ZREPHEAD.ORDERNUM == orderNum && zRep.ZREPHEAD.CASHREGISTERNUM == cashNum)
                        {
                            return zRep.XML;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects both checks and Z-reports of one session and register with an order number at
        /// or above localNum, sorted ascending. For example, with localNum 5 and stored order
        /// numbers 7, 3 and 5, the result is 5 then 7.
        /// </summary>
        public static List<StoredDoc> GetOfflineChecks(long localNum, long cashNum, long? offlineSessionId)
        {
            List<StoredDoc> res = new List<StoredDoc>();

            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK, StoreType.ZREP });
            if (sdata?.Count > 0)
            {
                foreach (var item in sdata)
                {
                    if (item.data != null)
                    {
                        long orderNum = 0;
                        DateTime? orderDate = null;
                        // These defaults stay on Z-report entries, because only the CHECK branch
                        // sets the document type and subtype.
                        POSCheckDocumentType type = POSCheckDocumentType.SaleGoods;
                        POSCheckDocumentSubType subType = POSCheckDocumentSubType.CheckGoods;
                        byte[] xml = null;
                        
                        switch (item.RTYPE)
                        {
                            case StoreType.CHECK:
                                CHECK check = (CHECK)item[typeof(CHECK)];
                                check.idData = item.ID;
                                if(check.OFLSID != offlineSessionId.GetValueOrDefault() || check.CHECKHEAD.ORDERNUM < localNum || check.CHECKHEAD.CASHREGISTERNUM != cashNum.ToString())
                                {
                                    // Inside the switch, continue moves on to the next store item,
                                    // so a filtered-out document is never added.
                                    continue;
                                }
                                orderNum = check.CHECKHEAD.ORDERNUM;
                                orderDate = check.CHECKHEAD.DtCreate;
                                type = (POSCheckDocumentType)check.CHECKHEAD.DOCTYPE;
                                subType = (POSCheckDocumentSubType)check.CHECKHEAD.DOCSUBTYPE;
                                xml = check.XML;
                                break;
                            case StoreType.ZREP:
                                ZREP zrep = (ZREP)item[typeof(ZREP)];
                                zrep.idData = item.ID;
                                if (zrep.OFLSID != offlineSessionId || zrep.ZREPHEAD.ORDERNUM < localNum || zrep.ZREPHEAD.CASHREGISTERNUM != cashNum.ToString())
                                {
                                    continue;
                                }
                                orderNum = zrep.ZREPHEAD.ORDERNUM;
                                orderDate = zrep.ZREPHEAD.DtCreate;
                                xml = zrep.XML;

                                break;
                            default:
                                // Store types other than CHECK and ZREP are skipped.
                                continue;
                        }

                        res.Add(new StoredDoc() { DocClass = item.RTYPE, OrderNum = orderNum, OrderDate = orderDate.Value, ID = item.idData, CheckDocType = type, CheckDocSubType = subType, XML = xml });
                    }
                }
            }

            return res.OrderBy(o => o.OrderNum).ToList();
        }
                
        public static ZREP GetZReport(long idData)
        {
            StoreData sdata = ServerStore.getData(idData);
            if (sdata.Count > 0 && sdata[0].RTYPE == StoreType.ZREP && sdata[0].data != null)
            {
                ZREP zrep = (ZREP)sdata[0][typeof(ZREP)];
                zrep.idData = sdata[0].ID;

                return zrep;
            }

            return null;
        }

        public static Tuple<long, DateTime?> GetLastDocDateNum(long localNum, long cashNum, long? offlineSessionId)
        {
            // Since GetOfflineChecks sorts ascending, the last entry has the highest order number;
            // null is returned when nothing qualifies.
            List<StoredDoc> checks = GetOfflineChecks(localNum, cashNum, offlineSessionId);
            if (checks.Count > 0)
            {
                return new Tuple<long, DateTime?>(checks[checks.Count - 1].OrderNum, checks[checks.Count - 1].OrderDate);
            }

            return null;
        }

        /// <summary>
        /// Offline data still needs sending while the session has a pending document: a Z-report or
        /// an offline-end marker left by an interrupted return are sent too (the end marker is
        /// remade by ReturnToOnline).
        /// </summary>
        public static bool NeedSendOfflineData(long localNum, long cashNum, long? offlineSessionId)
        {
            // True as soon as GetOfflineChecks finds at least one check or Z-report at or above
            // localNum.
            List<StoredDoc> checks = GetOfflineChecks(localNum, cashNum, offlineSessionId);
            if (checks?.Count > 0)
            {
                return true;
            }

            return false;
        }

        public static void DeleteOfflineSessionData(long localNum, long cashNum, long? sessionId)
        {
            List<StoredDoc> checks = GetOfflineChecks(localNum, cashNum, sessionId);
            for(int i = 0; i < checks.Count; i++)
            {
                // Documents are deleted one by one with no callback, so individual results are not
                // checked.
                ServerStore.delData(null, checks[i].ID);
            }

            // After the deletes, check numbering restarts from the state's next number for
            // sending.
            POSTerminalService.SetNextCheckNum(POSTerminalService.RROState.NextLocalNumForSend);
        }

        public static decimal GetCashSum()
        {
            decimal sumPayCash = 0;
            decimal issues = 0;
            decimal incomes = 0;
            decimal payouts = 0;
            DateTime openShiftDate = DateTime.MinValue;
            DateTime closeShiftDate = DateTime.MinValue;
                       
            // Takes this register's non-storno sales and shift documents from history, with the
            // register matched case-insensitively by local number. The subtype condition applies
            // to the shift documents too.
            List<CHECK> checks =  POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(x => x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower() &&
            (x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift || x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift) &&
            x.CHECKHEAD.STORNO == false && (x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckGoods || x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn ||
            x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.ServiceDeposit || x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.ServiceIssue)).ToList();

            foreach (CHECK arg in checks)
            {
                if (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift && arg.CHECKHEAD.DtCreate > openShiftDate)
                {
                    openShiftDate = arg.CHECKHEAD.DtCreate;
                }

                if (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift && arg.CHECKHEAD.DtCreate > closeShiftDate)
                {
                    closeShiftDate = arg.CHECKHEAD.DtCreate;
                }
            }


            // A close later than the last open means no shift is open, so there is no cash. When
            // neither document exists, both dates stay at MinValue and counting goes on.
            if (openShiftDate < closeShiftDate)
            {
                return decimal.Zero;
            }          

            // Only sale documents created at or after the last close are counted; with no close
            // yet, closeShiftDate is MinValue and all of them count.
            foreach (var arg in checks.Where(arg => arg.CHECKHEAD.DtCreate >= closeShiftDate && arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods))
            {
                switch ((POSCheckDocumentSubType)arg.CHECKHEAD.DOCSUBTYPE)
                {
                    case POSCheckDocumentSubType.CheckGoods:
                        // Payment form 0 is counted as cash, and only the first such payment line
                        // of a check is added.
                        foreach(CHECKPAY checkPay in arg.CHECKPAY)
                        {
                            if(checkPay.PAYFORMCD == 0)
                            {
                                sumPayCash += checkPay._SUM;
                                break;
                            }
                        }                        

                        break;
                    case POSCheckDocumentSubType.CheckReturn:
                        foreach (CHECKPAY checkPay in arg.CHECKPAY)
                        {
                            if (checkPay.PAYFORMCD == 0)
                            {
                                payouts += checkPay._SUM;
                                break;
                            }
                        }

                        break;
                    case POSCheckDocumentSubType.ServiceDeposit:
                        incomes += arg.CHECKTOTAL._SUM;
                        break;
                    case POSCheckDocumentSubType.ServiceIssue:
                        // Service issues: cash taken out of the drawer.
                        issues += arg.CHECKTOTAL._SUM;
                        break;
                }
            }

            // Example: cash sales 100 plus deposits 50, minus returns 30 and issues 40, gives 80.
            // A negative result is reported as 0.
            decimal sum = sumPayCash + incomes - payouts - issues;
            return sum > decimal.Zero ? sum : decimal.Zero;
        }

        public static bool FindFiscalNum(string num)
        {
            // Compares the fiscal number exactly, with ordinal, case-sensitive Equals, against
            // sale checks of this register only.
            return POSTerminalService.HistoryChecks.Where(x => x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower() && x.CHECKHEAD.ORDERTAXNUM.Equals(num) && x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckGoods).ToList().Count > 0;
        }

        public static bool CheckServerStateCorellation(bool offlineMode)
        {
            // This register's history, ordered by order number, so the last entry is the newest
            // document.
            List<CHECK> checks = POSTerminalService.HistoryChecks.Where(x => x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()).OrderBy(arg => arg.CHECKHEAD.ORDERNUM).ToList();

            if (checks.Count <= 0)
            {
                // With no history, the state is consistent only while undefined, or when open with
                // a recorded open-shift fiscal number.
                return POSTerminalService.RROState.ShiftState == CashRegisterState.Undefined || (POSTerminalService.RROState.ShiftState == CashRegisterState.Opened && !string.IsNullOrWhiteSpace(POSTerminalService.RROState.OpenShiftFiscalNum));
            }

            CHECK last = checks.Last();
            // A trailing OfflineEnd is looked past, so that a shift closed just before it is still
            // seen.
            if(last.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OfflineEnd && checks.Count > 1)
            {
                last = checks[checks.Count - 2];
            }

            // Online, when a close is the latest real document, the server must also report the
            // shift as closed.
            if (!offlineMode && last.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift)
            {
                return POSTerminalService.RROState.ShiftState == CashRegisterState.Closed;
            }

            // The numbering check uses the true last document again, OfflineEnd included. Example:
            // last ORDERNUM 41 matches only when NextLocalNum is 42.
            last = checks.Last();
            return last.CHECKHEAD.ORDERNUM == POSTerminalService.RROState.NextLocalNum - 1;
        }

        public static long GetLastFiscalCheckNum()
        {
            long result = 0;
            DateTime openShiftDate = DateTime.MinValue;
            DateTime closeShiftDate = DateTime.MinValue;

            List<CHECK> history = POSTerminalService.HistoryChecks;
            // Empty history gives 0 without scanning.
            if(POSTerminalService.HistoryChecks.Count == 0)
            {
                return result;
            }
            foreach (CHECK arg in history.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()))
            {
                if (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift && arg.CHECKHEAD.DtCreate > openShiftDate)
                {
                    openShiftDate = arg.CHECKHEAD.DtCreate;
                }

                if (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift && arg.CHECKHEAD.DtCreate > closeShiftDate)
                {
                    closeShiftDate = arg.CHECKHEAD.DtCreate;
                }
            }

            // Returns 0 when the shift is closed, using the same open/close date rule as
            // GetCashSum.
            if (openShiftDate < closeShiftDate)
            {
                return result;              
            }
                        
            // Takes the highest order number among this register's sale documents since the last
            // close, regardless of subtype or storno.
            foreach (CHECK arg in history.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.DtCreate >= closeShiftDate && arg.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower() && arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods))
            {
                long orderNum = arg.CHECKHEAD.ORDERNUM;
                if(orderNum > result)
                {
                    result = orderNum;
                }
            }

            return result;
        }

        private static bool FindCheckReturn(string orderRetNum)
        {
            foreach (CHECK arg in POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()))
            {
                // Matches a return check of this register whose referenced order number equals
                // orderRetNum.
                if(arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && arg.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn && arg.CHECKHEAD.ORDERRETNUM == orderRetNum)
                {
                    return true;
                }
            }

            return false;
        }

        public static long GetMaxCode()
        {
            // Serves as the floor for the result: empty nomenclature gives 1, and otherwise the
            // result is at least 2.
            long minCode = 1;
            if(POSTerminalService.NomenclatureWares.Count == 0)
            {
                return minCode;
            }

            foreach(CHECKBODY cBody in POSTerminalService.NomenclatureWares)
            {
                // Convert.ToInt64 turns a null code into 0 and throws on a non-numeric one.
                long code = Convert.ToInt64(cBody.CODE);
                if(minCode < code)
                {
                    minCode = code;
                }
            }

            // Example: codes 3 and 17 give 18.
            return minCode + 1;
        }

        public static bool CheckUniqBarCode(string barCode, string code = null)
        {
            // An empty nomenclature or a blank barcode always counts as unique.
            if(POSTerminalService.NomenclatureWares.Count == 0 || string.IsNullOrWhiteSpace(barCode))
            {
                return true;
            }

            foreach (CHECKBODY cBody in POSTerminalService.NomenclatureWares)
            {
                // The first ware with the same barcode decides the result.
                if(barCode == cBody.BARCODE)
                {
                    // With no code given (a new ware), any existing use of the barcode makes it
                    // non-unique.
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        return false;
                    }

                    // With a code (an existing ware being edited), the barcode is still unique if
                    // it belongs to that same ware.
                    return code == cBody.CODE;
                }
            }

            return true;
        }

        public static decimal GetTaxPrc(string taxCode)
        {
            // The tax letter is compared after upper-casing the argument; the percentage comes
            // from the first ware carrying it.
            List<CHECKBODY> list = POSTerminalService.NomenclatureWares.Where(x => x.LETTER == taxCode.ToUpper()).ToList();
            if(list.Count > 0 && !string.IsNullOrWhiteSpace(list[0].LETTER))
            {
                return list[0].LETTER_PRC;
            }

            // -1 marks a letter that no ware uses.
            return -1;
        }

        public static decimal GetExcisePrc(string exciseCode)
        {
            // Works like GetTaxPrc but for excise letters; the first match wins and -1 means not
            // found.
            List<CHECKBODY> list = POSTerminalService.NomenclatureWares.Where(x => x.LETTEREXCISE == exciseCode.ToUpper()).ToList();
            if (list.Count > 0 && !string.IsNullOrWhiteSpace(list[0].LETTEREXCISE))
            {
                return list[0].LETTEREXCISE_PRC;
            }

            return -1;
        }

        public static List<TransactionsRegistrarItem> GetClosedRegistrarItems(KeyItem cert, TaxObjectItem[] openedItems)
        {
            // Uses the certificate's EDRPOU, or DRFO when that is blank, with leading zeros
            // trimmed so it matches the TIN stored on checks.
            string tin = POSTerminalService.UnTranslitEdrpou(string.IsNullOrWhiteSpace(cert.EDRPOU) ? cert.DRFO : cert.EDRPOU)?.TrimStart('0');

            Dictionary<string, TransactionsRegistrarItem> closedRegistrars = new Dictionary<string, TransactionsRegistrarItem>();
            StoreData sdata = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
            if (sdata?.Count > 0)
            {
                foreach (StoreItem item in sdata)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        // Produces one entry per distinct cash register fiscal number among stored
                        // checks of this taxpayer.
                        if (check.CHECKHEAD.TIN == tin && !closedRegistrars.ContainsKey(check.CHECKHEAD.CASHREGISTERNUM))
                        {
                            closedRegistrars.Add(check.CHECKHEAD.CASHREGISTERNUM, new TransactionsRegistrarItem() { NumFiscal = Convert.ToInt64(check.CHECKHEAD.CASHREGISTERNUM), NumLocal = Convert.ToInt64(check.CHECKHEAD.CASHDESKNUM), Closed = true });
                        }
                    }
                }
            }

            // Starts from every register found locally, then removes those the server still lists
            // as opened.
            List<TransactionsRegistrarItem> itemsToRet = closedRegistrars.Values.ToList();
            if (openedItems != null)
            {
                foreach (TaxObjectItem taxObj in openedItems)
                {
                    if (taxObj.TransactionsRegistrars != null)
                    {
                        foreach (TransactionsRegistrarItem tranReg in taxObj.TransactionsRegistrars)
                        {
                            foreach (var closed in closedRegistrars)
                            {
                                if (tranReg.NumFiscal == closed.Value.NumFiscal)
                                {
                                    foreach (TransactionsRegistrarItem item in itemsToRet)
                                    {
                                        if (tranReg.NumFiscal == item.NumFiscal)
                                        {
                                            itemsToRet.Remove(item);
                                            // The break is required: without it, the foreach over
                                            // itemsToRet would continue after Remove and throw
                                            // because the list has been modified.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return itemsToRet;
        }
    }
}
