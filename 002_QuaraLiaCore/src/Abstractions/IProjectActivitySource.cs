namespace QuaraLia.Core.Abstractions;

public interface IProjectActivitySource
{
    ActivityListResult GetActivity(string? projectFilter);
}
