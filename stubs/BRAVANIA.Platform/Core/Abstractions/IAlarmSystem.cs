// Stand-in for the platform's alarm system interface; not part of the plug-in.
using BRAVANIA.Core.Models;

namespace BRAVANIA.Core.Abstractions;

public interface IAlarmSystem
{
    IReadOnlyList<AlarmCfg> GetAllCfg();
}
