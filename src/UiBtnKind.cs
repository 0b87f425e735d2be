using System.Windows;
using System.Windows.Controls;
using WF = System.Windows.Forms;

namespace Peltaren
{
/// <summary>钮样式：主操作 / 次操作 / 行内工具。</summary>
public enum UiBtnKind { Primary, Secondary, Tool }
}
