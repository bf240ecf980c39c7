// Stand-in for the SECS/GEM library's operator prompt contract (S10); not part of the plug-in.
namespace BRAVANIA.SecsGem.Gem.Abstractions;

public interface IUserPromptService
{
    Task ShowInfoAsync(string message, string title);
}
