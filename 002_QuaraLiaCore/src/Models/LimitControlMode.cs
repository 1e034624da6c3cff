namespace QuaraLia.Core.Models;

public enum LimitControlMode
{
    Manual,
    Auto
}
