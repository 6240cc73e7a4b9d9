using System;

/// <summary>
/// Static lookups between two code schemes; every comparison is an exact, case-sensitive string
/// equality.
/// </summary>
internal sealed class NameMapper
{
    public NameMapper()
    {
    }

    /// <summary>
    /// Any type not matched, null included, falls through to the same alias as the first branch.
    /// </summary>
    public static string ToAlias(string type)
    {
        string result = string.Empty;

        if (type == StringTable.att(1043388077))
        {
            result = StringTable.att(1043517263);
        }
        else if (type == StringTable.att(1043387994))
        {
            result = StringTable.att(1043513754);
        }
        else if (type == StringTable.att(1043387975))
        {
            result = StringTable.att(1043513730);
        }
        else
        {
            result = StringTable.att(1043517263);
        }

        return result;
    }

    /// <summary>
    /// Inverse of ToAlias for its three pairs; anything unmatched maps to the first type, so an
    /// unknown alias cannot be told apart from that one.
    /// </summary>
    public static string FromAlias(string type)
    {
        string result = string.Empty;

        if (type == StringTable.att(1043517263))
        {
            result = StringTable.att(1043388077);
        }
        else if (type == StringTable.att(1043513754))
        {
            result = StringTable.att(1043387994);
        }
        else if (type == StringTable.att(1043513730))
        {
            result = StringTable.att(1043387975);
        }
        else
        {
            result = StringTable.att(1043388077);
        }

        return result;
    }

    /// <summary>
    /// Codes already in the target scheme map to themselves, so calling this twice gives the same
    /// result; an unmatched code returns an empty string.
    /// </summary>
    public static string MapCodeA(string type)
    {
        string result = string.Empty;

        if (type == StringTable.att(1043387981))
        {
            result = StringTable.att(1043387933);
        }
        else if (type == StringTable.att(1043388025))
        {
            result = StringTable.att(1043387908);
        }
        else if (type == StringTable.att(1043517271))
        {
            result = StringTable.att(1043517250);
        }
        else if (type == StringTable.att(1043388004))
        {
            result = StringTable.att(1043388004);
        }
        else if (type == StringTable.att(1043387923))
        {
            result = StringTable.att(1043387955);
        }
        else if (type == StringTable.att(1043473889))
        {
            result = StringTable.att(1043474334);
        }
        else if (type == StringTable.att(1043387933))
        {
            result = StringTable.att(1043387933);
        }
        else if (type == StringTable.att(1043474334))
        {
            result = StringTable.att(1043474334);
        }
        else if (type == StringTable.att(1043517250))
        {
            result = StringTable.att(1043517250);
        }

        return result;
    }

    /// <summary>
    /// Reverse direction of MapCodeA for most pairs, with some codes mapping to themselves; an
    /// unmatched code returns an empty string.
    /// </summary>
    public static string MapCodeB(string type)
    {
        string result = string.Empty;

        if (type == StringTable.att(1043387937))
        {
            result = StringTable.att(1043387937);
        }
        else if (type == StringTable.att(1043387933))
        {
            result = StringTable.att(1043387981);
        }
        else if (type == StringTable.att(1043387908))
        {
            result = StringTable.att(1043388025);
        }
        else if (type == StringTable.att(1043387962))
        {
            result = StringTable.att(1043387944);
        }
        else if (type == StringTable.att(1043387955))
        {
            result = StringTable.att(1043387923);
        }
        else if (type == StringTable.att(1043474334))
        {
            result = StringTable.att(1043473889);
        }
        else if (type == StringTable.att(1043388004))
        {
            result = StringTable.att(1043388004);
        }
        else if (type == StringTable.att(1043517250))
        {
            result = StringTable.att(1043517271);
        }

        return result;
    }

    /// <summary>
    /// One-way table with no default branch; callers get an empty string for any code not listed
    /// and must treat that as unmapped.
    /// </summary>
    public static string MapCodeC(string type)
    {
        string result = string.Empty;

        if (type == StringTable.att(1043513900))
        {
            result = StringTable.att(1043388248);
        }
        else if (type == StringTable.att(1043514331))
        {
            result = StringTable.att(1043388232);
        }
        else if (type == StringTable.att(1043514306))
        {
            result = StringTable.att(1043388287);
        }
        else if (type == StringTable.att(1043514313))
        {
            result = StringTable.att(1043388176);
        }
        else if (type == StringTable.att(1043498218))
        {
            result = StringTable.att(1043570041);
        }
        else if (type == StringTable.att(1043577607))
        {
            result = StringTable.att(1043388211);
        }
        else if (type == StringTable.att(1043573066))
        {
            result = StringTable.att(1043388197);
        }
        else if (type == StringTable.att(1043514341))
        {
            result = StringTable.att(1043386580);
        }
        else if (type == StringTable.att(1043388374))
        {
            result = StringTable.att(1043386572);
        }
        else if (type == StringTable.att(1043571340))
        {
            result = StringTable.att(1043386515);
        }
        else if (type == StringTable.att(1043489669))
        {
            result = StringTable.att(1043386509);
        }
        else if (type == StringTable.att(1043496749))
        {
            result = StringTable.att(1043386556);
        }
        else if (type == StringTable.att(1043469165))
        {
            result = StringTable.att(1043386450);
        }
        else if (type == StringTable.att(1043498211))
        {
            result = StringTable.att(1043386438);
        }
        else if (type == StringTable.att(1043498329))
        {
            result = StringTable.att(1043525537);
        }
        else if (type == StringTable.att(1043514359))
        {
            result = StringTable.att(1043386481);
        }
        else if (type == StringTable.att(1043514366))
        {
            result = StringTable.att(1043386465);
        }
        else if (type == StringTable.att(1043553565))
        {
            result = StringTable.att(1043386391);
        }
        else if (type == StringTable.att(1043388380))
        {
            result = StringTable.att(1043386372);
        }
        else if (type == StringTable.att(1043388361))
        {
            result = StringTable.att(1043386404);
        }
        else if (type == StringTable.att(1043388406))
        {
            result = StringTable.att(1043386817);
        }
        else if (type == StringTable.att(1043388384))
        {
            result = StringTable.att(1043386878);
        }
        else if (type == StringTable.att(1043388306))
        {
            result = StringTable.att(1043386773);
        }
        else if (type == StringTable.att(1043388290))
        {
            result = StringTable.att(1043386765);
        }
        else if (type == StringTable.att(1043388338))
        {
            result = StringTable.att(1043386788);
        }
        else if (type == StringTable.att(1043388322))
        {
            result = StringTable.att(1043386716);
        }
        else if (type == StringTable.att(1043553547))
        {
            result = StringTable.att(1043386747);
        }
        else if (type == StringTable.att(1043388242))
        {
            result = StringTable.att(1043386640);
        }
        else if (type == StringTable.att(1043553672))
        {
            result = StringTable.att(1043386638);
        }
        else if (type == StringTable.att(1043526557))
        {
            result = StringTable.att(1043386662);
        }
        else if (type == StringTable.att(1043472868))
        {
            result = StringTable.att(1043387102);
        }
        else if (type == StringTable.att(1043473435))
        {
            result = StringTable.att(1043536003);
        }

        return result;
    }

    /// <summary>
    /// Accepts 1 to 12; zero, negative or larger values give an empty string instead of throwing.
    /// </summary>
    public static string IndexToLabel(int month)
    {
        string result = string.Empty;

        switch (month)
        {
            case 1:
                result = StringTable.att(1043387125);
                break;
            
            case 2:
                result = StringTable.att(1043387111);
                break;
            
            case 3:
                result = StringTable.att(1043387024);
                break;
            
            case 4:
                result = StringTable.att(1043387036);
                break;
            
            case 5:
                result = StringTable.att(1043387016);
                break;
            
            case 6:
                result = StringTable.att(1043387062);
                break;
            
            case 7:
                result = StringTable.att(1043387043);
                break;
            
            case 8:
                result = StringTable.att(1043387048);
                break;
            
            case 9:
                result = StringTable.att(1043386970);
                break;
            
            case 10:
                result = StringTable.att(1043386954);
                break;
            
            case 11:
                result = StringTable.att(1043386996);
                break;
            
            case 12:
                result = StringTable.att(1043386981);
                break;
        }

        return result;
    }

    /// <summary>
    /// All percentages are given as 0 to 100. The discount applies to the unit price, then each
    /// positive deduction applies in turn to the amount left, so they compound and do not add.
    /// </summary>
    public static decimal ComputeNetAmount(decimal quantity, decimal price, decimal discount, decimal vat1, decimal vat2, decimal fgas)
    {
        var result = default(decimal);
        // Example: quantity 2, price 50, discount 10 gives (50 - 5) * 2 = 90.
        result = (price - discount / 100 * price) * quantity;

        // Zero or negative rates are skipped. With vat1 10 the 90 above becomes 81, and a vat2 of
        // 10 then takes 8.1, leaving 72.9.
        if (vat1 > decimal.Zero)
        {
            result -= vat1 / 100 * result;
        }

        if (vat2 > decimal.Zero)
        {
            result -= vat2 / 100 * result;
        }

        if (fgas > decimal.Zero)
        {
            result -= fgas / 100 * result;
        }

        // The number of decimal places comes from AppConfig.MaxRetries; Math.Round on decimal
        // rounds half to even by default.
        return Math.Round(result, AppConfig.MaxRetries);
    }
}
