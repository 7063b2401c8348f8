/*
 * Common contract that lets the extractor read the predicate method name from any command
 * attribute.
 */
namespace Ralrelia.Guest.LayeringInfo.Framework.Commanding
{
  public interface ICommandAttribute
  {
    string CanExecute { get; }
  }
}
