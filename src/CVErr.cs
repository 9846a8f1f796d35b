/*
 * Lists the error kinds a value can hold; None is the zero default.
 */
namespace MiteFen
{
    enum CVErr
    {
        None,
        ErrDiv0,
        ErrNA,
        ErrName,
        ErrNull,
        ErrNum,
        ErrRef,
        ErrValue
    }
}
