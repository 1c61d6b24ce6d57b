/*
 * A record that bundles one asynchronous function for each remote operation. These cover
 * registration, login, password change, beta signup, version query, device listing and
 * notification, member search, share and group management, shared-with-me lookups, device and user
 * enabling, admin user listing and creation, the contact form, event reporting and beta key
 * lookup. The constructor stores the 29 functions in internal fields, and read-only properties
 * hand them back. Callers invoke a function and then run the returned FSharpAsync to get the
 * result. ToString prints the whole record using F# structured formatting.
 */
namespace Shared
{
    using System;
    using System.Diagnostics;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Collections;
    /// <summary>
    /// These attributes let F# reflection, such as FSharpType.IsRecord and
    /// FSharpValue.GetRecordFields, treat the class as a record whose fields are the properties
    /// carrying Field mapping indices.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class IDefaultApi
    {
        /// <summary>
        /// Parameter order runs from register to getBetaKeyNameEmail, matching the Field indices 0
        /// to 28 on the properties. FSharpValue.MakeRecord passes values in index order, so
        /// reordering parameters without renumbering the attributes would put functions into the
        /// wrong slots. No argument is checked for null, so a missing function is only noticed when
        /// someone invokes it.
        /// </summary>
        public IDefaultApi(FSharpFunc<Tuple<Shared.RegisterModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>>> register, FSharpFunc<Tuple<Shared.LoginModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>>> login, FSharpFunc<Tuple<string, string, string, FSharpOption<Guid>>, FSharpAsync<bool>> changePasswordForUser, FSharpFunc<Shared.BetaRegistrationModel, FSharpAsync<bool>> betaRegistration, FSharpFunc<Unit, FSharpAsync<string>> apiVersion, FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<Unit>> notifyDevicesForUser, FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<FSharpMap<Guid, Shared.Device>>> getDevicesForUser, FSharpFunc<Tuple<string, string>, FSharpAsync<FSharpList<Shared.Member>>> search, FSharpFunc<Tuple<string, string, Shared.EntryMetadata>, FSharpAsync<Tuple<Guid, FSharpList<Shared.ShareMember>>>> createShare, FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.ShareMember>>>> getShare, FSharpFunc<Tuple<string, Guid, Shared.ShareMember>, FSharpAsync<bool>> addOrUpdateShareMember, FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> removeFromShare, FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> disableShare, FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setShareName, FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.Member>>>> getGroup, FSharpFunc<Tuple<string, Guid, Shared.Member>, FSharpAsync<bool>> addToGroup, FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> removeFromGroup, FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> disableGroup, FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setGroupName, FSharpFunc<string, FSharpAsync<FSharpMap<Guid, FSharpList<Shared.SharedWithMe>>>> getSharedWithMe, FSharpFunc<Tuple<FSharpOption<string>, Guid, Guid>, FSharpAsync<FSharpOption<Shared.SharedWithMe>>> isSharedWithMe, FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setDeviceName, FSharpFunc<Tuple<string, Guid, bool>, FSharpAsync<bool>> setDeviceEnabled, FSharpFunc<Tuple<string, Shared.Device, bool>, FSharpAsync<bool>> setUserEnabled, FSharpFunc<string, FSharpAsync<FSharpList<Shared.AdminUserDevices>>> adminGetUsersAndDevices, FSharpFunc<Tuple<string, Shared.AdminNewUser>, FSharpAsync<bool>> adminNewUser, FSharpFunc<Shared.ContactUsModel, FSharpAsync<bool>> contactUs, FSharpFunc<Tuple<FSharpOption<string>, Shared.EventType>, FSharpAsync<Unit>> @event, FSharpFunc<Guid, FSharpAsync<FSharpOption<Tuple<string, string>>>> getBetaKeyNameEmail)
        {
            // Each argument is stored exactly as passed, with no wrapping, so invoking a property
            // calls the caller-supplied function itself.
            this.register = register;
            this.login = login;
            this.changePasswordForUser = changePasswordForUser;
            this.betaRegistration = betaRegistration;
            this.apiVersion = apiVersion;
            this.notifyDevicesForUser = notifyDevicesForUser;
            this.getDevicesForUser = getDevicesForUser;
            this.search = search;
            this.createShare = createShare;
            this.getShare = getShare;
            this.addOrUpdateShareMember = addOrUpdateShareMember;
            this.removeFromShare = removeFromShare;
            this.disableShare = disableShare;
            this.setShareName = setShareName;
            this.getGroup = getGroup;
            this.addToGroup = addToGroup;
            this.removeFromGroup = removeFromGroup;
            this.disableGroup = disableGroup;
            this.setGroupName = setGroupName;
            this.getSharedWithMe = getSharedWithMe;
            this.isSharedWithMe = isSharedWithMe;
            this.setDeviceName = setDeviceName;
            this.setDeviceEnabled = setDeviceEnabled;
            this.setUserEnabled = setUserEnabled;
            this.adminGetUsersAndDevices = adminGetUsersAndDevices;
            this.adminNewUser = adminNewUser;
            this.contactUs = contactUs;
            // The @ prefix lets the C# keyword event serve as a parameter and field name. The
            // public property for it is spelled Event.
            this.@event = @event;
            this.getBetaKeyNameEmail = getBetaKeyNameEmail;
        }
        /// <summary>
        /// Hiding every backing field from debugger views means each function shows up only once,
        /// through its property, instead of twice.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<Shared.RegisterModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>>> register;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<Shared.LoginModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>>> login;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, string, string, FSharpOption<Guid>>, FSharpAsync<bool>> changePasswordForUser;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Shared.BetaRegistrationModel, FSharpAsync<bool>> betaRegistration;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Unit, FSharpAsync<string>> apiVersion;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<Unit>> notifyDevicesForUser;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<FSharpMap<Guid, Shared.Device>>> getDevicesForUser;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, string>, FSharpAsync<FSharpList<Shared.Member>>> search;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, string, Shared.EntryMetadata>, FSharpAsync<Tuple<Guid, FSharpList<Shared.ShareMember>>>> createShare;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.ShareMember>>>> getShare;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, Shared.ShareMember>, FSharpAsync<bool>> addOrUpdateShareMember;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> removeFromShare;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> disableShare;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setShareName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.Member>>>> getGroup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, Shared.Member>, FSharpAsync<bool>> addToGroup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> removeFromGroup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> disableGroup;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setGroupName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<string, FSharpAsync<FSharpMap<Guid, FSharpList<Shared.SharedWithMe>>>> getSharedWithMe;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<FSharpOption<string>, Guid, Guid>, FSharpAsync<FSharpOption<Shared.SharedWithMe>>> isSharedWithMe;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> setDeviceName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Guid, bool>, FSharpAsync<bool>> setDeviceEnabled;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Shared.Device, bool>, FSharpAsync<bool>> setUserEnabled;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<string, FSharpAsync<FSharpList<Shared.AdminUserDevices>>> adminGetUsersAndDevices;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<string, Shared.AdminNewUser>, FSharpAsync<bool>> adminNewUser;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Shared.ContactUsModel, FSharpAsync<bool>> contactUs;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Tuple<FSharpOption<string>, Shared.EventType>, FSharpAsync<Unit>> @event;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpFunc<Guid, FSharpAsync<FSharpOption<Tuple<string, string>>>> getBetaKeyNameEmail;
        /// <summary>
        /// The number in CompilationMapping(Field, n) is the record field position that F#
        /// reflection uses. Each getter returns the stored function reference directly, and there
        /// are no setters.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public FSharpFunc<Tuple<Shared.RegisterModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.RegisterError>>>> Register { get { return register; } }
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public FSharpFunc<Tuple<Shared.LoginModel, Shared.DeviceRegistration>, FSharpAsync<FSharpResult<Shared.TokenResult, FSharpList<Shared.LoginError>>>> Login { get { return login; } }
        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpFunc<Tuple<string, string, string, FSharpOption<Guid>>, FSharpAsync<bool>> ChangePasswordForUser { get { return changePasswordForUser; } }
        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public FSharpFunc<Shared.BetaRegistrationModel, FSharpAsync<bool>> BetaRegistration { get { return betaRegistration; } }
        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public FSharpFunc<Unit, FSharpAsync<string>> ApiVersion { get { return apiVersion; } }
        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<Unit>> NotifyDevicesForUser { get { return notifyDevicesForUser; } }
        [CompilationMapping(SourceConstructFlags.Field, 6)]
        public FSharpFunc<Tuple<string, FSharpOption<Guid>, FSharpList<Guid>>, FSharpAsync<FSharpMap<Guid, Shared.Device>>> GetDevicesForUser { get { return getDevicesForUser; } }
        [CompilationMapping(SourceConstructFlags.Field, 7)]
        public FSharpFunc<Tuple<string, string>, FSharpAsync<FSharpList<Shared.Member>>> Search { get { return search; } }
        /// <summary>
        /// The mapping index on each property must stay equal to the position of the matching
        /// constructor parameter. Adding a field in the middle means renumbering every later
        /// attribute.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 8)]
        public FSharpFunc<Tuple<string, string, Shared.EntryMetadata>, FSharpAsync<Tuple<Guid, FSharpList<Shared.ShareMember>>>> CreateShare { get { return createShare; } }
        [CompilationMapping(SourceConstructFlags.Field, 9)]
        public FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.ShareMember>>>> GetShare { get { return getShare; } }
        [CompilationMapping(SourceConstructFlags.Field, 10)]
        public FSharpFunc<Tuple<string, Guid, Shared.ShareMember>, FSharpAsync<bool>> AddOrUpdateShareMember { get { return addOrUpdateShareMember; } }
        [CompilationMapping(SourceConstructFlags.Field, 11)]
        public FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> RemoveFromShare { get { return removeFromShare; } }
        [CompilationMapping(SourceConstructFlags.Field, 12)]
        public FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> DisableShare { get { return disableShare; } }
        [CompilationMapping(SourceConstructFlags.Field, 13)]
        public FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> SetShareName { get { return setShareName; } }
        [CompilationMapping(SourceConstructFlags.Field, 14)]
        public FSharpFunc<Tuple<string, Guid>, FSharpAsync<Tuple<string, FSharpList<Shared.Member>>>> GetGroup { get { return getGroup; } }
        [CompilationMapping(SourceConstructFlags.Field, 15)]
        public FSharpFunc<Tuple<string, Guid, Shared.Member>, FSharpAsync<bool>> AddToGroup { get { return addToGroup; } }
        [CompilationMapping(SourceConstructFlags.Field, 16)]
        public FSharpFunc<Tuple<string, Guid, Guid>, FSharpAsync<bool>> RemoveFromGroup { get { return removeFromGroup; } }
        [CompilationMapping(SourceConstructFlags.Field, 17)]
        public FSharpFunc<Tuple<string, Guid>, FSharpAsync<bool>> DisableGroup { get { return disableGroup; } }
        [CompilationMapping(SourceConstructFlags.Field, 18)]
        public FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> SetGroupName { get { return setGroupName; } }
        /// <summary>
        /// This property returns the map-producing function. The map is built only when the caller
        /// runs the FSharpAsync, not when the property is read.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 19)]
        public FSharpFunc<string, FSharpAsync<FSharpMap<Guid, FSharpList<Shared.SharedWithMe>>>> GetSharedWithMe { get { return getSharedWithMe; } }
        [CompilationMapping(SourceConstructFlags.Field, 20)]
        public FSharpFunc<Tuple<FSharpOption<string>, Guid, Guid>, FSharpAsync<FSharpOption<Shared.SharedWithMe>>> IsSharedWithMe { get { return isSharedWithMe; } }
        [CompilationMapping(SourceConstructFlags.Field, 21)]
        public FSharpFunc<Tuple<string, Guid, string>, FSharpAsync<bool>> SetDeviceName { get { return setDeviceName; } }
        [CompilationMapping(SourceConstructFlags.Field, 22)]
        public FSharpFunc<Tuple<string, Guid, bool>, FSharpAsync<bool>> SetDeviceEnabled { get { return setDeviceEnabled; } }
        [CompilationMapping(SourceConstructFlags.Field, 23)]
        public FSharpFunc<Tuple<string, Shared.Device, bool>, FSharpAsync<bool>> SetUserEnabled { get { return setUserEnabled; } }
        [CompilationMapping(SourceConstructFlags.Field, 24)]
        public FSharpFunc<string, FSharpAsync<FSharpList<Shared.AdminUserDevices>>> AdminGetUsersAndDevices { get { return adminGetUsersAndDevices; } }
        [CompilationMapping(SourceConstructFlags.Field, 25)]
        public FSharpFunc<Tuple<string, Shared.AdminNewUser>, FSharpAsync<bool>> AdminNewUser { get { return adminNewUser; } }
        [CompilationMapping(SourceConstructFlags.Field, 26)]
        public FSharpFunc<Shared.ContactUsModel, FSharpAsync<bool>> ContactUs { get { return contactUs; } }
        [CompilationMapping(SourceConstructFlags.Field, 27)]
        public FSharpFunc<Tuple<FSharpOption<string>, Shared.EventType>, FSharpAsync<Unit>> Event { get { return @event; } }
        [CompilationMapping(SourceConstructFlags.Field, 28)]
        public FSharpFunc<Guid, FSharpAsync<FSharpOption<Tuple<string, string>>>> GetBetaKeyNameEmail { get { return getBetaKeyNameEmail; } }
        /// <summary>
        /// Overrides the default type-name output so logs and debuggers show the record's contents.
        /// </summary>
        public override string ToString()
        {
            // The "%+A" specifier asks for F# structured formatting that also includes non-public
            // parts of the value. A new PrintfFormat is built on every call.
            var format = new PrintfFormat<FSharpFunc<IDefaultApi, string>, Unit, string, string, IDefaultApi>("%+A");
            // PrintFormatToString turns the format into a function from IDefaultApi to string, and
            // Invoke applies it to this instance to produce the text.
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<IDefaultApi, string>>(format).Invoke(this);
        }
    }
}
