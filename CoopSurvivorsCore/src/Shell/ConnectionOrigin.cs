/*
 * Names three connection origins for a session: solo, online and direct.
 */
namespace CoopSurvivors.Core.Shell;

public enum ConnectionOrigin
{
    Solo,
    Online,
    Direct
}
