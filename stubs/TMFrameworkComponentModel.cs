// Stand-in for the test framework's Agilent.TMFramework.ComponentModel: the outcome of an operation.
namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome
    {
        Pass,
        Fail,
        Error,
        Inconclusive,
        Skip,
        Passed = Pass,
        Failed = Fail
    }
}
