/*
 * Carries query input between layers as a serializable object: one SQL condition string, a list of
 * condition strings and an array of table names, each exposed through a plain get/set property
 * that stores the value as given, without checks or copying.
 */
using System;
using System.Collections.Generic;

namespace DBUtility.Entity
{
    /// <summary>
    /// 页面查询登陆器参数，主要通过该参数在控制台、BIZ层、DAL层传递要查询的条件
    /// </summary>
    [Serializable]
    public class InputSelectParameter
    {
        /// <summary>
        /// Leaves every field null, including the condition list, so callers must assign
        /// ListSqlSelectCondition before adding to it.
        /// </summary>
        public InputSelectParameter()
        {

        }

        public InputSelectParameter(bool InitializeList)
        {
            // Passing true creates an empty condition list ready for Add; passing false leaves it
            // null, exactly like the parameterless constructor.
            if (InitializeList)
            {
                this.m_ListSqlSelectCondition = new List<string>();
            }
        }

        /// <summary>
        /// 数据库查询时的查询条件
        /// </summary>
        private string m_SqlSelectCondition;

        /// <summary>
        /// 数据库查询时的查询条件
        /// </summary>
        public string StrSqlSelectCondition
        {
            set
            {
                m_SqlSelectCondition = value;
            }
            get
            {
                return m_SqlSelectCondition;
            }
        }

        /// <summary>
        /// 数据库查询时的查询条件集合
        /// </summary>
        private List<string> m_ListSqlSelectCondition;

        public List<string> ListSqlSelectCondition
        {
            set
            {
                m_ListSqlSelectCondition = value;
            }
            get
            {
                return m_ListSqlSelectCondition;
            }
        }

        private string[] m_tableNames;
        /// <summary>
        /// 查询表名
        /// </summary>
        public string[] TableNames
        {
            set
            {
                m_tableNames = value;
            }
            get
            {
                return m_tableNames;
            }
        }

       

    }
}
