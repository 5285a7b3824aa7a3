using System;
using System.Data;
using System.Linq;
using Xunit;

namespace RennoLio.Tests
{
    [Collection("service")]
    public class DbUtilTests
    {
        static clsDbUtil Db()
        {
            clsDbUtil.m_Doc = Host.WinsXml("rennolio");
            return new clsDbUtil();
        }

        [Fact]
        public void QueriesReadAndWriteTheSettingsDatabase()
        {
            clsDbUtil db = Db();
            db.wsOpenConnection();
            db.wsInsert("INSERT INTO YYINTT0100 (COMPANY_ID, INT_HOTEL_ID, CM_ID, WEBREF_1, C_DT) VALUES ('Q', 'H1', 'STH', 'R-7', '2026-01-02 03:04:05')");
            DataTable rows = db.wsGetRows("SELECT WEBREF_1, C_DT FROM YYINTT0100 WHERE COMPANY_ID='Q'");
            Assert.Equal(new[] { "WEBREF_1", "C_DT" }, new[] { rows.Columns[0].ColumnName, rows.Columns[1].ColumnName });
            Assert.Equal("R-7", rows.Rows[0]["WEBREF_1"]);
            Assert.Equal("R-7", db.wsGetVal("SELECT WEBREF_1 FROM YYINTT0100 WHERE COMPANY_ID='Q'"));
            Assert.Equal("", db.wsGetVal("SELECT WEBREF_1 FROM YYINTT0100 WHERE COMPANY_ID='none'"));
            // Expects the sample STH row of YYINTM0100 to hold A_IND 1, so 1 + 1 gives 2.
            Assert.Equal(2, db.wsGetInt("SELECT A_IND + 1 FROM YYINTM0100 WHERE CM_ID='STH'"));

            string before = DateTime.Now.ToString("yyyyMMdd.HH.mm.ss");
            string time = db.wsGetVal("SELECT CONVERT(VARCHAR,GETDATE(),112) +'.'+ REPLACE(CONVERT(VARCHAR,GETDATE(),108),':','.')");
            Assert.InRange(string.CompareOrdinal(time, before), 0, int.MaxValue);
            Assert.InRange(string.CompareOrdinal(time, DateTime.Now.ToString("yyyyMMdd.HH.mm.ss")), int.MinValue, 0);
            db.wsCloseConnection();
        }

        [Fact]
        public void TransactionsCommitOrRollBack()
        {
            clsDbUtil db = Db();
            db.wsOpenConnection(true);
            db.wsInsert("INSERT INTO YYINTT0100 (COMPANY_ID, WEBREF_1) VALUES ('T', 'kept')");
            // The final check expects only 'kept', so a close with (true, false) has committed and
            // one with (false, true) has rolled back.
            db.wsCloseConnection(true, false);
            db.wsOpenConnection(true);
            db.wsInsert("INSERT INTO YYINTT0100 (COMPANY_ID, WEBREF_1) VALUES ('T', 'dropped')");
            Assert.Equal(2, db.wsGetInt("SELECT COUNT(*) FROM YYINTT0100 WHERE COMPANY_ID='T'"));
            db.wsCloseConnection(false, true);

            // A plain open after a commit leaves nothing to commit on close.
            db.wsOpenConnection();
            db.wsCloseConnection(true, false);

            // A transactional open of a connection that is already open starts its transaction.
            db.wsOpenConnection();
            db.wsOpenConnection(true);
            db.wsInsert("INSERT INTO YYINTT0100 (COMPANY_ID, WEBREF_1) VALUES ('T', 'dropped too')");
            db.wsCloseConnection(false, true);

            db.wsOpenConnection(db.wsConString);
            DataTable rows = db.wsGetRows("SELECT WEBREF_1 FROM YYINTT0100 WHERE COMPANY_ID='T'");
            Assert.Equal("kept", Assert.Single(rows.Rows.Cast<DataRow>())["WEBREF_1"]);
            db.wsCloseConnection();
        }

        [Fact]
        public void AFailedOpenThrowsSqlError()
        {
            // Nothing listens on port 1, and the two-second timeout keeps the failure quick;
            // Assert.Throws needs the thrown type to be exactly Exception.
            Exception error = Assert.Throws<Exception>(() => Db().wsOpenConnection("Server=127.0.0.1,1;Database=RENNOLIO;UID=sa;Pwd=x;Connect Timeout=2"));
            Assert.StartsWith("SQLError: ", error.Message);
        }
    }
}
