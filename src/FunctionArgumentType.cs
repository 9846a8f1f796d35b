/*
 * Names four kinds of argument shape; SingleValue is the zero default.
 */
using System;

namespace MiteFen
{
    enum FunctionArgumentType
    {
        SingleValue,
        CanBeArray,
        Array,
        Inherited
    }
}
