/*
 * Names six comparison operators; Equals is first, so it is the default.
 */
using System;

namespace MiteFen
{
    enum Comparison
    {
        Equals,
        More,
        MoreOrEquals,
        Less,
        LessOrEquals,
        NotEquals,
    }
}
