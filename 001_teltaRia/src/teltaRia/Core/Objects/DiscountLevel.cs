/*
 * Data-only types for discount definitions: slip and product criteria, levels with value ranges
 * and a multiplier, per-level product criteria and given entries, and custom group items. Every
 * member is an auto-property, so none of the types holds logic or validation. ProductCriteria,
 * DiscountLevelProductCriteria, DiscountLevelGiven and CustomGroupItem each carry nullable typed
 * slots (Bool, Integer, Double, DateTime, String, Item). These sit beside an enum Type and an
 * ObjectOID.
 */
using System;
using teltaRia.Core.Helpers;

namespace teltaRia.Core.Objects
{
    public class SlipCriteria
    {
        public int OID { get; set; }

        public enumDiscountSlipType Type { get; set; }
        public int ObjectOID { get; set; }
    }
    public class ProductCriteria
    { 
        public enumDiscountMasterType Type { get; set; }

        public int ObjectOID { get; set; }

        public bool? BoolValue { get; set; }

        public int? IntegerValue { get; set; }

        public double? DoubleValue { get; set; }

        public DateTime? DateTimeValue { get; set; }

        public string StringValue { get; set; }

        public int? ItemValue { get; set; }
    }
    /// <summary>
    /// Nothing here keeps MinValue at or below MaxValue. ConditionOp and GivenOp share the
    /// enumConditionOperandType type.
    /// </summary>
    public class DiscountLevel
    {
        public int OID { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double Multiplier { get; set; }
                
        public enumConditionOperandType ConditionOp { get; set; }

        public enumConditionOperandType GivenOp { get; set; }

        public int Discount { get; set; }
    }

    /// <summary>
    /// Adds to the product criteria slots a range type, a range unit, CriteriaValue and LevelOID,
    /// an int of the same type as DiscountLevel.OID.
    /// </summary>
    public class DiscountLevelProductCriteria
    {
        public enumDiscountMasterType Type { get; set; }
        
        public int ObjectOID { get; set; }

        public bool? BoolValue { get; set; }

        public int? IntegerValue { get; set; }

        public double? DoubleValue { get; set; }

        public DateTime? DateTimeValue { get; set; }

        public string StringValue { get; set; }

        public int? ItemValue { get; set; }

        public enumConditionRangeType RangeType { get; set; }

        public enumConditionUnit RangeUnit { get; set; }
        
        public double CriteriaValue { get; set; }

        public int LevelOID { get; set; }
    }

    /// <summary>
    /// Unlike the criteria types, ObjectOID is nullable here. The entry adds GivenValue,
    /// MaxMultiplier, a GivenMinValue and GivenMaxValue pair, an optional GivenDate and LevelOID.
    /// </summary>
    public class DiscountLevelGiven
    {
        public int OID { get; set; }

        public enumGivenType GivenType { get; set; }
        public enumDiscountMasterType ProductType { get; set; }

        public enumConditionUnit Unit { get; set; }

        public int? ObjectOID { get; set; }

        public int? DiscountType { get; set; }

        public int? MaturityGroup { get; set; }

        public bool? BoolValue { get; set; }

        public int? IntegerValue { get; set; }

        public double? DoubleValue { get; set; }

        public DateTime? DateTimeValue { get; set; }

        public string StringValue { get; set; }

        public int? ItemValue { get; set; }
        public double GivenValue { get; set; }
        public double MaxMultiplier { get; set; }
        
        public double GivenMinValue { get; set; }

        public double GivenMaxValue { get; set; }

        public DateTime? GivenDate { get; set; }

        public int LevelOID { get; set; }
    }

    /// <summary>
    /// Amount is not nullable, so it defaults to 0 when unset.
    /// </summary>
    public class CustomGroupItem
    {
        public int GOID { get; set; }

        public enumDiscountMasterType Type { get; set; }

        public int ObjectOID { get; set; }

        public bool? BoolValue { get; set; }

        public int? IntegerValue { get; set; }

        public double? DoubleValue { get; set; }

        public DateTime? DateTimeValue { get; set; }

        public string StringValue { get; set; }

        public int? ItemValue { get; set; }
        public double Amount { get; set; }
    }
}
