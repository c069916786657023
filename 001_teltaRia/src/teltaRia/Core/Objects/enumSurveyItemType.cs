/*
 * Survey item answer kinds: single, multiple, value list or single-select list.
 */
using System;

namespace teltaRia.Core.Objects
{
    public enum enumSurveyItemType
    {
        Single = 0,
        Multiple = 1,
        ValueList = 2,        
        SingleSelectList = 3,
    }
}
