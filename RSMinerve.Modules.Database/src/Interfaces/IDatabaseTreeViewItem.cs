/*
 * Describes items that expose a Name plus five pairs of members: insert, delete, cut, copy and
 * paste. Each Can method returns a bool for its operation, and the matching void method runs that
 * operation.
 */
namespace RSMinerve.Modules.Database.Interfaces
{
    public interface IDatabaseTreeViewItem
    {
        #region Properties

        string Name { get; }
        #endregion

        #region Methods

        #region Insert methods

        bool CanInsertExecute();
        void InsertExecute();

        #endregion

        #region Delete methods

        bool CanDeleteExecute();
        void DeleteExecute();
        #endregion

        #region Cut methods

        bool CanCut();
        void Cut();
        #endregion

        #region Copy methods

        bool CanCopy();
        void Copy();
        #endregion

        #region Paste methods

        bool CanPaste();
        void Paste();
        #endregion
        #endregion

    }
}
