/*
 * Checks that both the source and target servers accept a connection to master and that the login
 * is a sysadmin on each. The source sysadmin check can be waived by a step parameter, and the
 * source is always checked first.
 */
using LogConsole;
using SqlScripter.BusinessEntity;
using System;
using System.Data;

namespace SqlScripter.BusinessLogic.StepHandlers
{
  public class TestConnectivity : StepHandler
  {
    public override Boolean NeedsPassword
    {
      get
      {
        return false;
      }
    }

    public override Boolean Execute(Step step)
    {
      // Case and spaces are ignored, so "IgnoreSourceSysadminError = TRUE" matches; a null
      // parameter counts as empty.
      var ignoreSourceSysadminError = (step.Params ?? "").ToLowerInvariant().Replace(" ", "").Contains(@"ignoresourcesysadminerror=true");
      using (ScripterConnection sourceConn = GetConnection(ConfigReader.Config.Source, true, "master"))
      {
        // A null connection counts as failure, and the target is then not tried.
        if (sourceConn == null) return false;
        if (!IsSysAdmin(sourceConn) && !ignoreSourceSysadminError) return false;
      }
      using (ScripterConnection targetConn = GetConnection(ConfigReader.Config.Target, true, "master"))
      {
        if (targetConn == null) return false;
        if (!IsSysAdmin(targetConn)) return false;
      }

      return true;

    }

    /// <summary>
    /// IS_SRVROLEMEMBER returns 1 for members; any other value logs an error, and if no row is read
    /// the result stays false.
    /// </summary>
    private Boolean IsSysAdmin(ScripterConnection sourceConn)
    {
      Boolean isSysAdmin = false;
      ExecuteSql(sourceConn, "SELECT IS_SRVROLEMEMBER('sysadmin')", delegate (IDataRecord reader)
      {
        if (reader.GetInt32(0) != 1)
        {
          Logger.ErrorAsync(UiStrings.UserIsNotSysAdmin);
          return;
        }
        isSysAdmin = true;

      });
      return isSysAdmin;
    }
  }
}
