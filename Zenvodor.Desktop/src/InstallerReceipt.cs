using System.Runtime.InteropServices;

namespace Zenvodor.Desktop;

/// <summary>종속성 설치 작업의 진행 상태와 재시작 필요 여부를 기록하는 영수증입니다.</summary>
public record InstallerReceipt(string Hash, string Version, int Pid = 0,
    long StartTicks = 0, Guid? Restart = null);
