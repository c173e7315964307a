/*
 * Declares shared types: a handler signature that takes an RGLockConfirmTimeOut, a type tag with
 * explicit values 0 to 2, and logical and comparison operators, including like, in, between and
 * their negations.
 */
namespace DorreNor
{
    public delegate void ConfirmLockTimeOutHandler(RGLockConfirmTimeOut sender);

    public enum Dorrenor_type
    {
        _string = 0,
        _number = 1,
        _datetime = 2,
    }
    public enum DordevioConcatOperator
    {
        and,
        or,
    }
    public enum DordevioCompareOperator
    {
        equal,
        not_equal,
        greater_than,
        less_than,
        greater_than_or_equal,
        less_than_or_equal,
        like,
        not_like,
        IN,
        NOT_in,
        between,
        NOT_between,
    }
}
