/*
 * Carries an operation's outcome as a success flag and a status text, filled either by the
 * two-argument constructor or by setting the properties after the empty one.
 */
namespace RSMinerve.DB
{
    /// <summary>
    ///  立即数据库处理信息
    /// </summary>
    public class Info
    {
        #region Variables
        private bool _succeed;
        /// <summary>
        /// Stays null if the parameterless constructor is used and Status is never set.
        /// </summary>
        private string _status;

        #endregion

        #region Properties

        /// <summary>
        /// 获取或设置是否成功 
        /// </summary>
        public bool Succeed { get { return _succeed; } set { _succeed = value; } }
        /// <summary>
        /// 获取或设置状态字符串
        /// </summary>
        public string Status { get { return _status; } set { _status = value; } }


        #endregion

        #region Public methods

        /// <summary>
        /// 初始化一个新的<see cref="Info"/> 类的新实例
        /// </summary>
        public Info() { }

        /// <summary>
        /// Stores both values through the setters without checks, so a null status is kept as
        /// given.
        /// </summary>
        public Info(bool succeed,string status)
        {
            Succeed = succeed;
            Status = status;
      
        }

        #endregion
    }
}
