/*
 * Describes progress as a message plus Value out of Maximum; Copy returns an ILongActionInfo.
 */
namespace MiteFen
{
    interface ILongActionInfo
    {
        string Message { get; set; }
        long Maximum { get; set; }
        long Value { get; set; }
        ILongActionInfo Copy();
    }
}
