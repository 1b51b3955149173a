/*
 * Theme choice with explicit values 0 to 2; Auto is the default.
 */
namespace TalriRia.Services;

public enum AppTheme
{
    Auto  = 0,
    Light = 1,
    Dark  = 2
}
