/*
 * Tree node contract; the constraint types Parent and Children as a class implementing ITreeItem.
 */
using System.Collections.Generic;

namespace MiteFen
{
    public interface ITreeItem<T> where T : class, ITreeItem<T>
    {
        #region Parameters
        T Parent { get; }
        IList<T> Children { get; }
        #endregion
    }
}
