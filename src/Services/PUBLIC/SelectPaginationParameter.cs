/*
 * Holds the settings of one paged query as plain read-write properties, each backed by its own
 * private field with no checks or conversion. The settings are the table and fields to select, a
 * condition such as "Amount >= 250", the sort field and direction, the page index and size, the
 * table name wanted in the returned DataSet and a switch that turns paging off. Every field is a
 * string, bool or int, so the [Serializable] mark is enough for serializers that require it.
 */
using System;

namespace Services.PUBLIC
{
    /// <summary>
    /// 分页查询参数，SQLHelper和DataAccessBase依据它查询和分页
    /// </summary>
    [Serializable]
    public class SelectPaginationParameter
    {
        /// <summary>
        /// 查询条件
        /// </summary>
        private string m_SqlSelectCondition;

        /// <summary>
        /// 查询条件
        /// </summary>
        public string StrSqlSelectCondition
        {
            set
            {
                // Each setter stores the value unchanged, including null and empty strings; this
                // class checks none of its values.
                m_SqlSelectCondition = value;
            }
            get
            {
                return m_SqlSelectCondition;
            }
        }

        private string m_SelectField;
        /// <summary>
        /// 选取字段，例:"ID,COL_ID"
        /// </summary>
        public string StrSelectField
        {
            set
            {
                m_SelectField = value;
            }
            get
            {
                return m_SelectField;
            }
        }

        private string m_TableName;
        /// <summary>
        /// 查询表名
        /// </summary>
        public string StrTableName
        {
            set
            {
                m_TableName = value;
            }
            get
            {
                return m_TableName;
            }
        }

        private string m_OrderField;
        /// <summary>
        /// 排序字段
        /// </summary>
        public string StrOrderField
        {
            set
            {
                m_OrderField = value;
            }
            get
            {
                return m_OrderField;
            }
        }

        private string m_DsTablename;
        /// <summary>
        /// 返回的DataSet中的表名
        /// </summary>
        public string StrDsTablename
        {
            set
            {
                m_DsTablename = value;
            }
            get
            {
                return m_DsTablename;
            }
        }

        /// <summary>
        /// Left unset it is false, so a new instance is paged unless a caller turns paging off.
        /// </summary>
        private bool m_IsNotPagination;
        /// <summary>
        /// 是否不分页
        /// </summary>
        public bool IsNotPagination
        {
            set
            {
                m_IsNotPagination = value;
            }
            get
            {
                return m_IsNotPagination;
            }
        }

        private int m_PageIndex;
        /// <summary>
        /// 页码
        /// </summary>
        public int IntPageIndex
        {
            set
            {
                m_PageIndex = value;
            }
            get
            {
                return m_PageIndex;
            }
        }

        private int m_PageSize;
        /// <summary>
        /// 每页行数
        /// </summary>
        public int IntPageSize
        {
            set
            {
                m_PageSize = value;
            }
            get
            {
                return m_PageSize;
            }
        }

        private int m_OrderType;
        /// <summary>
        /// 排序类型(升序0/降序非0)
        /// </summary>
        public int IntOrderType
        {
            set
            {
                // Left at its default of 0 the order is ascending; the example also passes 0.
                m_OrderType = value;
            }
            get
            {
                return m_OrderType;
            }
        }
    }
}
