namespace Veldevik.Common
{
    /// <summary>
    /// Represents an object whose updates can be grouped or suspended.
    /// </summary>
    public interface IUpdate
    {
        /// <summary>
        /// Starts a group of changes.
        /// </summary>
        /// <returns>The number of open updates.</returns>
        int BeginUpdate();

        /// <summary>
        /// Ends a group of changes.
        /// </summary>
        /// <returns>The number of open updates.</returns>
        int EndUpdate();

        /// <summary>
        /// Suspends updates.
        /// </summary>
        /// <returns>The number of open updates.</returns>
        int DisableUpdate();

        /// <summary>
        /// Resumes updates.
        /// </summary>
        /// <returns>The number of open updates.</returns>
        int EnableUpdate();

        /// <summary>
        /// Applies the changes.
        /// </summary>
        void Update();
    }
}
