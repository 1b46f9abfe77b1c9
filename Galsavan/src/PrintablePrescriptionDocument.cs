/*
 * Holds the fields printed on a prescription form: its type, status, tick-box flags, accident
 * details, up to three aut-idem marks and up to six package lines. The two setters map a
 * zero-based index onto the numbered properties.
 */
#region Usings

using System;

#endregion

namespace Galsavan;

public sealed class PrintablePrescriptionDocument
{
    public PrescriptionType Type { get; set; }
    public string Status { get; set; }

    public bool FreeOfCharge { get; set; }
    public bool Billable { get; set; }
    public bool Emergency { get; set; }
    public bool Misc { get; set; }
    public bool Accident { get; set; }
    public bool WorkAccident { get; set; }
    public bool Bvg { get; set; }
    public bool Vaccine { get; set; }

    public bool Consultation { get; set; }
    public bool Justification { get; set; }

    public bool ThalidomideInLabel { get; set; }
    public bool ThalidomideOffLabel { get; set; }

    public string AccidentDate { get; set; }
    public string AccidentPlace { get; set; }

    public bool AutIdem1 { get; set; }

    public bool AutIdem2 { get; set; }

    public bool AutIdem3 { get; set; }

    public string Package1 { get; set; }

    public string Package2 { get; set; }

    public string Package3 { get; set; }

    public string Package4 { get; set; }

    public string Package5 { get; set; }

    public string Package6 { get; set; }

    public bool Auxiliary { get; set; }

    /// <summary>
    /// Only Type is set here; every flag starts false and every string starts null until assigned.
    /// </summary>
    public PrintablePrescriptionDocument(PrescriptionType type)
    {
        Type = type;
    }

    /// <summary>
    /// Index 0 to 2 maps to AutIdem1 to AutIdem3; for example, index 1 sets AutIdem2. Any other
    /// index throws ArgumentOutOfRangeException and leaves all flags unchanged.
    /// </summary>
    public void SetAutIdem(int index, bool value)
    {
        switch (index)
        {
            case 0:
                AutIdem1 = value;
                break;
            case 1:
                AutIdem2 = value;
                break;
            case 2:
                AutIdem3 = value;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Index 0 to 5 maps to Package1 to Package6; for example, index 3 sets Package4. Out-of-range
    /// indexes throw, and passing null clears that line.
    /// </summary>
    public void SetPackageLine(int index, string str)
    {
        switch (index)
        {
            case 0:
                Package1 = str;
                break;
            case 1:
                Package2 = str;
                break;
            case 2:
                Package3 = str;
                break;
            case 3:
                Package4 = str;
                break;
            case 4:
                Package5 = str;
                break;
            case 5:
                Package6 = str;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
