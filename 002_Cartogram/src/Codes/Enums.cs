/*
 * Declares enums for levels, speeds, sizes, phases, priorities and similar states; each starts
 * with a zero-valued None member, so a default-initialized field reads as None.
 */
namespace Codes
{
    public enum Level
    {
        None,
        Low,
    }

    [System.Flags]
    public enum Options
    {
        None = 0,
        /// <summary>
        /// These are flags that combine bitwise: for example, Visible | Locked is 3, and None (0)
        /// means no option is set.
        /// </summary>
        Visible = 1,
        Locked = 2,
    }

    public enum Speed
    {
        None,
        Slow,
        Fast,
        Turbo,
    }

    public enum Size
    {
        None,
        Small,
        Medium,
        Large,
        Huge,
    }

    public enum Phase
    {
        None,
        Start,
        Middle,
        Finish,
    }

    public enum Priority
    {
        None,
        First,
        Second,
        Third,
        Fourth,
    }

    enum Category
    {
        None,
        Alpha,
        Beta,
    }

    enum Stage
    {
        None,
        Draft,
        Final,
    }

    enum Quality
    {
        None,
        Good,
        Best,
    }

    enum Status
    {
        None,
        Active,
        Closed,
    }

    [System.Flags]
    enum Permissions
    {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// Execute and Admin are written as binary literals for 4 and 8, so each permission has its
        /// own bit; Read | Write | Admin equals 11.
        /// </summary>
        Execute = 0b100,
        Admin = 0b1000,
    }

    public enum Mode
    {
        None,
        Basic,
        Advanced,
        Expert,
    }

    enum Rank
    {
        None,
        Junior,
        Senior,
    }
}
