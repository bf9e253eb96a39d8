/*
 * A list entry carrying display text, a command number, two integers and an editable flag.
 */
using System.Windows.Forms;

namespace AlphaTrayPan
{
   public class CommandListItem
   {
      /// <summary>
      /// List controls display the item through ToString, so only Text appears.
      /// </summary>
      public override string ToString()
      {
	      return Text;
      }
      public int Data1;
      public int Data2;
      public bool bEditable;		// 是否可编辑
      public int Command; 
      public string Text;
   }

}
