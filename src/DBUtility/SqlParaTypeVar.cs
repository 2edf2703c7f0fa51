namespace DBUtility{
	/// <summary>
	/// 用在实体类中进行静态变量赋值
	/// </summary>
	public class SqlParaTypeVar
	{
        #region 系统预置的类型类别

        /// <summary>
        /// 场站类型
        /// </summary>
        public static string StationType = "10";

        /// <summary>
        /// 行业类型
        /// </summary>
        public static string Trade = "11";

        /// <summary>
        /// 企业性质
        /// </summary>
        public static string CorpQuality = "12";

        /// <summary>
        /// 地区
        /// </summary>
        public static string Area = "13";
        /// <summary>
        /// 产地
        /// </summary>
        public static string Place = "14";
        /// <summary>
        /// 特殊地区
        /// </summary>
        public static string EspecialArea = "15";

        /// <summary>
        /// 商品类型/// </summary>
        public static string ProductType = "16";

        /// <summary>
        /// 货源性质
        /// </summary>
        public static string ProdeuctQuality = "17";

        /// <summary>
        /// 供应商性质
        /// </summary>
        public static string SuppplyQuality = "18";

        /// <summary>
        /// 车辆类型
        /// </summary>
        public static string VehicleType = "19";

        /// <summary>
        /// 车辆管理类型
        /// </summary>
        public static string VehicleManageType = "20";

        /// <summary>
        /// 车辆种类
        /// </summary>
        public static string VehicleKind = "21";

        /// <summary>
        /// 服务模式
        /// </summary>
        public static string CustOServiceMode = "22";

        /// <summary>
        /// 签收模式
        /// </summary>
        public static string CustODeliveryMode = "23";

        /// <summary>
        /// 付款方式
        /// </summary>
        public static string CustOPayment = "24";

        /// <summary>
        /// 结算方式
        /// </summary>
        public static string CustOSettlement = "25";

        /// <summary>
        /// 序时退回单
        /// </summary>
        public static string CustOReturnSign = "26";

        /// <summary>
        /// 包装方式
        /// </summary>
        public static string CustOPckageType = "27";    

        /// <summary>
        /// 运杂费结算方式
        /// </summary>
        public static string WayBSettlement = "28";

        /// <summary>
        /// 客户要求时限类型
        /// </summary>
        public static string CustODateType = "29";
        /// <summary>
        /// 业务类型
        /// </summary>
        public static string BusinessType = "35";
        /// <summary>
        /// 客户状态
        /// </summary>
        public static string CustomerStatus = "30";

        /// <summary>
        /// 客户类型
        /// </summary>
        public static string CustomerType = "31";
        /// <summary>
        /// 开发形式
        /// </summary>

        public static string DevelopmentForms = "32";
        /// <summary>
        /// 报价币制（英文）
        /// </summary>

        public static string QuotationCurrency = "33";
        /// <summary>
        /// 开发形式CIC
        /// </summary>

        public static string DevelopmentformCIC = "34";
        /// <summary>
        /// 事故类型
        /// </summary>
        public static string AccidentType = "36";
        /// <summary>
        /// 天气
        /// </summary>
        public static string Weather = "37";
        /// <summary>
        /// 保险公司类型
        /// </summary>
        public static string Comp_Type = "38";
        /// <summary>
        /// 保险公司级别
        /// </summary>
        public static string Comp_Rank = "39";
        /// <summary>
        /// 客户优惠政策类型
        /// </summary>
        public static string Cust_Discount = "40";
        /// <summary>
        /// 城市特殊服务类型
        /// </summary>
        public static string City_SAType = "41";
        /// <summary>
        /// 保险报价类型
        /// </summary>
        public static string InsuranceQuotes = "42";
        /// <summary>
        /// 保险结算单位
        /// </summary>
        public static string BalanceUnit = "43";
        /// <summary>
        /// 线路类型
        /// </summary>
        public static string Rou_Type = "44";
        /// <summary>
        /// 国家类型
        /// </summary>
        public static string File_DataType = "48";
        #endregion

        #region 公共类型 库中存储直接字符串


        /// <summary>
        /// 车辆管理类型
        /// </summary>
        public static string Vehicle_ManageTypeGK = "挂靠车";

        /// <summary>
        /// 车辆管理类型
        /// </summary>
        public static string Vehicle_ManageTypeZY = "自有车";

        /// <summary>
        /// 车辆管理类型
        /// </summary>
        public static string Vehicle_ManageTypeWQ = "外请车";

        #endregion

	}
}
