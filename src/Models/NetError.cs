/*
 * Network outcome codes; NoError is first, so it is the default value.
 */
namespace Cyritor.Models;

public enum NetError
{
    NoError,
    ApiError,
    HttpError,
    Other
}
