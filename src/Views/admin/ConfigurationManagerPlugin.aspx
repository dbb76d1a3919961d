<%@ Page Language="C#" Inherits="EPiServer.Labs.ConfigurationManager.ConfigurationManagerPlugin" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Configuration Manager</title></head>
<body>
<form runat="server">
<h1><%: SystemMessageContainer.Heading %></h1>
<asp:Repeater ID="rptOptions" runat="server" OnItemDataBound="OnOptionsItemDataBound">
<HeaderTemplate><table><tr><th>Class</th><th>Active</th><th>User</th><th>Date</th><th>Valid</th><th></th></tr></HeaderTemplate>
<ItemTemplate><tr>
<td><asp:HiddenField ID="fullTypeName" runat="server" Value='<%# Eval("OptionsClass") %>' /><%# Eval("OptionsClass") %></td>
<td><asp:CheckBox ID="chkActive" runat="server" Checked='<%# Eval("Active") %>' AutoPostBack="true" OnCheckedChanged="ToggleEnabled" /></td>
<td><%# Eval("UserName") %></td>
<td><%# Eval("SaveDate") %></td>
<td><%# Eval("IsValid") %></td>
<td><asp:Button ID="btnEdit" runat="server" Text="Edit" CausesValidation="false" OnClick="EditConfig" />
<asp:Button ID="btnDelete" runat="server" Text="Delete" CausesValidation="false" OnClick="DeleteConfig" /></td>
</tr></ItemTemplate>
<FooterTemplate><asp:PlaceHolder ID="noItemsContainer" runat="server" Visible="false"><tr><td colspan="6">No overrides are stored.</td></tr></asp:PlaceHolder></table></FooterTemplate>
</asp:Repeater>
<h2><asp:Label ID="lblInfo" runat="server" /></h2>
<p><asp:DropDownList ID="ddlOptionTypes" runat="server" AutoPostBack="true" OnSelectedIndexChanged="OnSelectedTypeChanged" DataTextField="FullName" DataValueField="AssemblyQualifiedName" /></p>
<p><asp:TextBox ID="tbDetails" runat="server" TextMode="MultiLine" Rows="12" Columns="80" /></p>
<p><asp:CustomValidator runat="server" OnServerValidate="ValidateJson" ErrorMessage="The text must be JSON of the chosen type that sets every property." /></p>
<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="SaveConfig" />
</form>
</body>
</html>
