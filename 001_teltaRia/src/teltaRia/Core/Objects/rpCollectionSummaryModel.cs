using System;
using System.ComponentModel;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Objects
{
    // the collections taken in the field (cash, credit card, check, promissory note, bank)
    public class rpCollectionSummaryModel
    {
        private readonly BindingList<rpCollectionSummary> data = new BindingList<rpCollectionSummary>();

        public BindingList<rpCollectionSummary> Data
        {
            get { return data; }
        }

        public rpCollectionSummaryModel()
        {
            using (IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(@"select n.OID, n.[CType], n.RDate, n.DueDate, n.Amount, cc.Code, cc.Name
  from ECollection n, CurrAcc cc
  where cc.OID = n.CurrAcc
  order by n.RDate"))
            {
                while (dr.Read())
                {
                    var type = (enumCollectionType)(dr.GetValueInt32(1) ?? 0);
                    Data.Add(new rpCollectionSummary()
                    {
                        OID = Convert.ToString(dr.GetValueString(0)),
                        Type = type,
                        TypeName = TypeName(type),
                        ActualDate = dr.GetValueDateTime(2) ?? DateTime.MinValue,
                        DueDate = dr.GetValueDateTime(3) ?? dr.GetValueDateTime(2) ?? DateTime.MinValue,
                        Amount = dr.GetValueDouble(4) ?? 0,
                        CurrAccName = dr.GetValueString(5) + "," + dr.GetValueString(6)
                    });
                }
            }
        }

        static string TypeName(enumCollectionType type)
        {
            switch (type)
            {
                case enumCollectionType.Cash:
                    return Resx.AppLocalization.BTN_CASHCOLLECTION;
                case enumCollectionType.CreditCard:
                    return Resx.AppLocalization.BTN_CCCOLLECTION;
                case enumCollectionType.Check:
                    return Resx.AppLocalization.BTN_CHECKCOLLECTION;
                case enumCollectionType.PNote:
                    return Resx.AppLocalization.LBL_PNOTERECEIVED;
                default:
                    return type.ToString();
            }
        }
    }
}
