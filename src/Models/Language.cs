/*
 * Supported UI languages; CyritorController maps German to de-DE and all others to en-US.
 */
namespace Cyritor.Models;

public enum Language
{
    English,
    German
}
