/*
 * Declares the interface through which objects print console debug output.
 */
namespace RalviVio {

  public interface IDebugInfoWriter {
    void OutputDebugInfo(int level);
  }
}
