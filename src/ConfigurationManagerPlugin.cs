/*
 * Admin page that manages overrides. It lists stored rows, fills the type list from the options
 * resolver, and offers save, edit, delete and enable or disable. Controls are found by a recursive
 * name search when the page loads. Each change writes through the repository and then calls
 * PropertyRewriter.Patch, so the live instance on this server and on the others follows the stored
 * state. An active override is applied. Deleting or disabling one restores the default snapshot.
 * Saving over a disabled override stores the new text without applying it. Save first runs the
 * ValidateJson validator, so the text must deserialize with every property present.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;
using EPiServer.Shell.WebForms;

namespace EPiServer.Labs.ConfigurationManager
{
	[GuiPlugIn(
		DisplayName = "Configuration Manager",
		Description = "", // Description of Plugin
		LanguagePath = null,
		Area = PlugInArea.AdminMenu,
		UrlFromModuleFolder = @"Views/admin/ConfigurationManagerPlugin.aspx",
		SortIndex = 400                    // Sortingorder for view in menu
	)]
	public class ConfigurationManagerPlugin : WebFormsBase
	{
		/// <summary>
		/// Injected, so the cached repository registered for the interface is used.
		/// </summary>
		protected Injected<ISavedOptionsRepository> _repository { get; set; }
		protected Injected<OptionsResolver> _optionsResolver { get; set; }


		private Repeater rptOptions;
		private Label lblInfo;
		private DropDownList ddlOptionTypes;
		private TextBox tbDetails;

		protected override void OnLoad(EventArgs e)
		{
			// Found by a recursive search because the controls may sit inside nested containers.
			rptOptions = FindControlByName(this, "rptOptions") as Repeater;
			lblInfo = FindControlByName(this, "lblInfo") as Label;
			ddlOptionTypes = FindControlByName(this, "ddlOptionTypes") as DropDownList;
			tbDetails = FindControlByName(this, "tbDetails") as TextBox;

			base.OnLoad(e);

			this.SystemMessageContainer.Heading = "Configuration Manager";
			this.SystemMessageContainer.Description = "";

			if (!this.IsPostBack)
			{
				// Sorted by assembly-qualified name, which is also the stored key that later
				// handlers read from SelectedValue.
				ddlOptionTypes.DataSource = _optionsResolver.Service.GetOptions().OrderBy(x => x.AssemblyQualifiedName);
				ddlOptionTypes.DataBind();
				// The blank first entry means that index 0 is "no type selected", which
				// BindSavedOptions relies on.
				ddlOptionTypes.Items.Insert(0, new ListItem(string.Empty, string.Empty));

				BindSavedOptions();
			}
		}

		protected void OnOptionsItemDataBound(object sender, RepeaterItemEventArgs e)
		{
			var repeater = sender as Repeater;
			// When the repeater is empty, the footer shows its no-items placeholder.
			if (repeater != null && repeater.Items.Count < 1 &&
				e.Item.ItemType == ListItemType.Footer)
			{
				var noItemsContainer = e.Item.FindControl("noItemsContainer") as PlaceHolder;
				if (noItemsContainer != null)
				{
					noItemsContainer.Visible = true;
				}
			}
		}

		/// <summary>
		/// Rebinds the list and clears the editor back to the "Create new" state.
		/// </summary>
		private void BindSavedOptions()
		{
			rptOptions.DataSource = _repository.Service.LoadAll().OrderBy(x => x.OptionsClass);
			rptOptions.DataBind();
			lblInfo.Text = "Create new";
			tbDetails.Text = string.Empty;
			ddlOptionTypes.SelectedIndex = 0;
		}

		protected void DeleteConfig(object sender, EventArgs e)
		{
			var clickedType = GetClickedType(sender);
			_repository.Service.Delete(clickedType);
			// Rebinding comes before patching, so the list already reflects the delete.
			BindSavedOptions();

			var type = Type.GetType(clickedType, false);
			if (type != null)
			{
				// With no stored row, the live instance and the other servers go back to the
				// default snapshot.
				PropertyRewriter.Patch(type, DefaultOptionsResolver.Get(clickedType));
			}
		}

		protected void EditConfig(object sender, EventArgs e)
		{
			var clickedType = GetClickedType(sender);
			var result = _repository.Service.Load(clickedType);

			lblInfo.Text = "Editing " + clickedType;
			ddlOptionTypes.SelectedValue = clickedType;
			// Prefills the editor with the stored override as indented JSON.
			tbDetails.Text = Json.Serialize(result.Options);
		}

		private static Control FindControlByName(Control parentControl, string controlName)
		{
			// FindControl only searches the current naming container, so the method walks child
			// controls depth-first.
			var matchingControl = parentControl.FindControl(controlName);
			if (matchingControl != null)
			{
				return matchingControl;
			}

			foreach (Control control in parentControl.Controls)
			{
				var foundControl = FindControlByName(control, controlName);
				if (foundControl != null)
				{
					return foundControl;
				}
			}

			return null;
		}

		protected void SaveConfig(object sender, EventArgs e)
		{
			// False when ValidateJson rejected the text.
			if (!this.IsValid)
			{
				return;
			}

			var type = Type.GetType(ddlOptionTypes.SelectedValue, false);
			if (type == null)
			{
				return;
			}

			var newValue = Json.Deserialize(tbDetails.Text, type);
			// Read before the save to see whether the earlier row was disabled.
			var alreadySavedValue = _repository.Service.Load(ddlOptionTypes.SelectedValue);
			_repository.Service.Save(ddlOptionTypes.SelectedValue, newValue, HttpContext.Current.User.Identity.Name);
			// New or active overrides are applied at once. A disabled one stays stored but
			// unapplied.
			if (alreadySavedValue == null || alreadySavedValue.Active)
			{
				PropertyRewriter.Patch(type, newValue);
			}

			BindSavedOptions();
		}

		private static string GetClickedType(object sender)
		{
			// The hidden fullTypeName field in the clicked control's repeater row holds the stored
			// key.
			var repeaterItem = (sender as Control).NamingContainer as RepeaterItem;
			var fullTypeName = repeaterItem.FindControl("fullTypeName") as HiddenField;
			return fullTypeName.Value;
		}

		protected void ToggleEnabled(object sender, EventArgs e)
		{
			var chk = sender as CheckBox;
			var clickedType = GetClickedType(sender);
			var optionsType = Type.GetType(clickedType, false);
			var isActive = chk.Checked;
			var result = _repository.Service.Load(clickedType);
			_repository.Service.SetEnabled(clickedType, isActive);
			// Enabling applies the stored options when they are valid. Otherwise the default snapshot
			// is restored.
			PropertyRewriter.Patch(optionsType, isActive && result.IsValid ? result.Options : DefaultOptionsResolver.Get(clickedType));
		}

		protected void OnSelectedTypeChanged(object sender, EventArgs e)
		{
			var opt = ddlOptionTypes.SelectedValue;
			if (!string.IsNullOrWhiteSpace(opt))
			{
				var optionsType = Type.GetType(opt, false);
				// Prefills the editor with the live instance's current values, so a new override
				// starts from them.
				var result = ServiceLocator.Current.GetInstance(optionsType);

				lblInfo.Text = "Create new " + optionsType.FullName;
				tbDetails.Text = Json.Serialize(result);
			}
			else
			{
				lblInfo.Text = "Create new";
				tbDetails.Text = string.Empty;
			}
		}

		protected void ValidateJson(object source, ServerValidateEventArgs args)
		{
			var type = Type.GetType(ddlOptionTypes.SelectedValue, false);
			try
			{
				var validate = Json.Deserialize(tbDetails.Text, type);
				// The text "null" deserializes to null and is rejected. Missing properties throw
				// and end up in the catch.
				args.IsValid = validate != null;
			}
			catch
			{
				args.IsValid = false;
			}
		}
	}
}
