using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// /i, /u 명령의 설치 정보: 서비스 이름은 AppConfig.SERVICE_NAME, 로컬 시스템 계정, 자동 시작
/// </summary>
[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    public ProjectInstaller()
    {
        Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
        Installers.Add(new ServiceInstaller { ServiceName = AppConfig.SERVICE_NAME, StartType = ServiceStartMode.Automatic });
    }
}
