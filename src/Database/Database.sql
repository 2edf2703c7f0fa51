-- DordaRiaDataBase: the table and stored procedures that DBUtility and NordeZo.PublicControl call.
-- T-SQL batches separated by GO.
CREATE TABLE sysOperateLog (
    Log_Content NVARCHAR(4000),
    Operate_User NVARCHAR(50),
    Operate_Date DATETIME,
    Operation_Company_Code NVARCHAR(50),
    Sys_Company_Code NVARCHAR(50)
)
GO

-- 写入一条操作日志 (LogWriter.OprationLogWrite); no SET NOCOUNT ON: the caller checks the rows affected
CREATE PROCEDURE P_sysOperateLog_ADD
    @Log_Content NVARCHAR(4000),
    @Operate_User NVARCHAR(50),
    @Operate_Date DATETIME,
    @Operation_Company_Code NVARCHAR(50),
    @Sys_Company_Code NVARCHAR(50)
AS
BEGIN
    INSERT INTO sysOperateLog (Log_Content, Operate_User, Operate_Date, Operation_Company_Code, Sys_Company_Code)
    VALUES (@Log_Content, @Operate_User, @Operate_Date, @Operation_Company_Code, @Sys_Company_Code);
END
GO

-- 分页查询: page @PageIndex of @PageSize rows of @TableName filtered by @strWhere (empty, or starting with AND),
-- ordered by @OrderField ascending when @OrderType is 0, else descending
CREATE PROCEDURE P_SelectPagination
    @TableName NVARCHAR(255),
    @PageSize INT,
    @PageIndex INT,
    @OrderType INT,
    @OrderField NVARCHAR(255),
    @SelectField NVARCHAR(1000),
    @strWhere NVARCHAR(2000),
    @SelectType INT
AS
BEGIN
    DECLARE @Order NVARCHAR(10);
    DECLARE @Sql NVARCHAR(4000);
    IF @OrderType = 0
        SET @Order = ' ASC'
    ELSE
        SET @Order = ' DESC';
    SET @Sql = 'SELECT ' + @SelectField + ' FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY ' + @OrderField + @Order
        + ') AS PaginationRowNumber FROM ' + @TableName + ' WHERE 1=1 ' + @strWhere
        + ') AS PaginationPage WHERE PaginationRowNumber > ' + CAST((@PageIndex - 1) * @PageSize AS NVARCHAR(20))
        + ' AND PaginationRowNumber <= ' + CAST(@PageIndex * @PageSize AS NVARCHAR(20))
        + ' ORDER BY PaginationRowNumber';
    EXEC (@Sql);
END
GO
