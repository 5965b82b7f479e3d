/*
 * Integration tests of MTL_MES against a SQL Server that SqlServerFixture provides; xUnit creates
 * one fixture and shares it across every test in the class. Each test gets its own work order
 * table, already holding the PSN it is given, from NewWorkOrder, and DB, User and Password come
 * from the static import of the fixture. Together the tests show the station route XH, JZ, ZC, BZW
 * and the messages given when a check or a write is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MESUtils;
using Xunit;
using static SqlServerFixture;

public class MtlMesTests : IClassFixture<SqlServerFixture>
{
    readonly SqlServerFixture Server;
    readonly string Host;

    public MtlMesTests(SqlServerFixture server)
    {
        Server = server;
        Host = server.Host;
    }

    /// <summary>
    /// Wraps CheckStation with the fixture's connection values so that only the station, work order
    /// and PSN vary.
    /// </summary>
    bool Check(string station, string workOrder, string psn, out string error)
    {
        return MTL_MES.CheckStation(station, workOrder, Host, DB, User, Password, psn, out error);
    }

    [Fact]
    public void WorkOrderTablesAndPsnsAreCreatedOnce()
    {
        string workOrder = Server.NewWorkOrder("PSN1");
        string error;
        // NewWorkOrder has already made this table, so CreateTable fails and passes on the
        // server's message behind the prefix.
        Assert.False(MTL_MES.CreateTable(Host, DB, User, Password, workOrder, out error));
        Assert.StartsWith("Exception occurred: ", error);
        Assert.Contains("already exists", error);

        Assert.False(MTL_MES.InsertData(workOrder, Host, DB, User, Password, "PSN1", out error));
        Assert.Equal("The PSN is already exist in the database!", error);

        List<string> tables;
        Assert.True(MTL_MES.GetAllTable(Host, DB, User, Password, out tables, out error), error);
        Assert.Contains(workOrder, tables);
    }

    [Fact]
    public void StationsPassInRouteOrder()
    {
        string workOrder = Server.NewWorkOrder("PSN1");
        string error;
        // XH needs nothing before it, while JZ is refused until XH has been set as passed.
        Assert.True(Check("XH", workOrder, "PSN1", out error));
        Assert.False(Check("JZ", workOrder, "PSN1", out error));
        Assert.Equal("请检查前一工站是否过站！", error);

        Assert.True(MTL_MES.SetStation("XH", workOrder, Host, DB, User, Password, "PSN1", out error), error);
        // A station that has already passed is refused, and the next station on the route opens
        // up; ZC stays closed until JZ is set.
        Assert.False(Check("XH", workOrder, "PSN1", out error));
        Assert.Equal("该工位已测试通过，不能重复测试！", error);
        Assert.True(Check("JZ", workOrder, "PSN1", out error));
        Assert.False(Check("ZC", workOrder, "PSN1", out error));

        Assert.True(MTL_MES.SetStation("JZ", workOrder, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(MTL_MES.SetStation("ZC", workOrder, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(Check("BZW", workOrder, "PSN1", out error));

        // After UpateStation, XH can be checked again, so the unit can be tested at XH again.
        Assert.True(MTL_MES.UpateStation("XH", workOrder, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(Check("XH", workOrder, "PSN1", out error));
        // Setting a station for a PSN that is not in the table fails with the retest message.
        Assert.False(MTL_MES.SetStation("XH", workOrder, Host, DB, User, Password, "PSN9", out error));
        Assert.Equal("过站失败，请重测！", error);
    }

    [Fact]
    public void FailuresReportTheirMessages()
    {
        string workOrder = Server.NewWorkOrder("PSN1");
        string error;
        Assert.False(Check("XH", workOrder, "PSN9", out error));
        Assert.Equal("数据库不存在该PSN，请检查！", error);
        Assert.False(Check("QC", workOrder, "PSN1", out error));
        Assert.Equal("配置文件的Station值非法！", error);
        // The host string carries a port from FreePort and a Connect Timeout of 2 seconds, and the
        // open failure is reported with its own prefix instead of an exception being thrown.
        Assert.False(MTL_MES.CheckStation("XH", workOrder, "127.0.0.1," + FreePort() + ";Connect Timeout=2", DB, User, Password, "PSN1", out error));
        Assert.StartsWith("打开数据库发生异常：", error);

        // A work order name that contains "]" still works for create, insert, set and check.
        string bracketed = Server.NewWorkOrder("PSN1") + "]x";
        Assert.True(MTL_MES.CreateTable(Host, DB, User, Password, bracketed, out error), error);
        Assert.True(MTL_MES.InsertData(bracketed, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(MTL_MES.SetStation("XH", bracketed, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(Check("JZ", bracketed, "PSN1", out error));
    }

    [Fact]
    public void GetStationReadsTheFlagsThroughTheConnectionSetting()
    {
        string workOrder = Server.NewWorkOrder("PSN1");
        string error;
        // GetStation takes no connection arguments; it reads the StationConnection setting, so a
        // fresh ini file is made and the setting written first.
        ConfigManager.Init(Path.Combine(Helpers.TempDir(), "mes.ini"));
        ConfigManager.WriteConfigItem("StationConnection", "data source=" + Host + ";initial catalog=" + DB + ";user id=" + User + ";pwd=" + Password);
        bool isWrite, isCalibration, isSynthesizer;
        // A unit part way along the route still has NULL flags, which read as false.
        Assert.True(MTL_MES.SetStation("XH", workOrder, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(MTL_MES.GetStation("XH", workOrder, "PSN1", out isWrite, out isCalibration, out isSynthesizer, out error), error);
        // After XH alone only isWrite is true, as the flags not yet set read as false; once JZ and
        // ZC are also set, all three are true.
        Assert.Equal(new[] { true, false, false }, new[] { isWrite, isCalibration, isSynthesizer });

        foreach (string station in new[] { "JZ", "ZC" })
            Assert.True(MTL_MES.SetStation(station, workOrder, Host, DB, User, Password, "PSN1", out error), error);
        Assert.True(MTL_MES.GetStation("XH", workOrder, "PSN1", out isWrite, out isCalibration, out isSynthesizer, out error), error);
        Assert.True(isWrite && isCalibration && isSynthesizer);
    }

    [Fact]
    public void MtlMesAsIMesUsesTheSettings()
    {
        string workOrder = Server.NewWorkOrder("PSN1");
        ConfigManager.Init(Path.Combine(Helpers.TempDir(), "mes.ini"));
        // IMes methods take no connection arguments, so the station, work order, connection and
        // software version go into the settings that MTL_MES reads.
        foreach (var item in new Dictionary<string, string> { { "Station", "XH" }, { "WorkOrder", workOrder }, { "Host", Host },
            { "DBName", DB }, { "UserId", User }, { "Password", Password }, { "SwVer", "V1.2" } })
            ConfigManager.WriteConfigItem(item.Key, item.Value);

        IMes mes = new MTL_MES();
        string error;
        Assert.True(mes.CheckRoute("PSN1", out error), error);
        // A passing result sets XH as passed, so the next CheckRoute is refused; a failing result
        // opens XH again, so CheckRoute passes.
        Assert.True(mes.LogTestResult("PSN1", true));
        Assert.False(mes.CheckRoute("PSN1", out error));
        Assert.True(mes.LogTestResult("PSN1", false));
        Assert.True(mes.CheckRoute("PSN1", out error), error);
        Assert.Equal("V1.2", mes.GetSwVer());
        string pass;
        Assert.False(mes.CalculatePassword(new byte[9], out pass));
        Assert.Equal("", pass);
    }
}
