/*
 * Kinds of content a post can carry, numbered 1 to 3.
 */
namespace AllaNia.Models;

public enum ContentType
{
    Text = 1,
    Photo = 2,
    Reel = 3
}
