/*
 * Two static helpers query the shared database service: one proposes the next receipt number from
 * ECollection, the other reports whether an account has rows with IO = 1 in CurrAccTrUnC.
 */
using mobileNSCoreLib.Db;
using System;

namespace teltaRia.Pages
{
    public class CollectionUtil
    {
        public static string GetNewReceiptNo()
        {
            string newReceiptNo = "1";
            // ReceiptNo is cast to integer before MAX, and null or empty values are skipped; with
            // no such rows, MAX yields null and the default "1" remains.
            using (IDbQuery rQuery = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select MAX(CAST(ReceiptNo AS integer)) from ECollection where ReceiptNo is not null and ReceiptNo <> ''")))
            {
                if (rQuery.Read())
                {
                    if (rQuery.GetValueInt32(0) != null)
                    {
                        // Example: a highest receipt of 41 gives "42".
                        newReceiptNo = Convert.ToString(rQuery.GetValueInt32(0).Value + 1);
                    }
                }
            }
            return newReceiptNo;
        }

        public static bool CheckHasCloser(int currAccID)
        {
            bool hasCloser = false;
            using (IDbQuery rQueryCurrAccUnC = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Count(*) as ln from CurrAccTrUnC unc where unc.CurrAcc = {0} and unc.IO = 1 order by unc.DueDate ", currAccID)))
            {
                if (rQueryCurrAccUnC.Read())
                {
                    // Any count above zero, such as 3, gives true.
                    hasCloser = rQueryCurrAccUnC.GetValueInt32(0).Value > 0;
                }
            }
            return hasCloser;
        }
    }
}
