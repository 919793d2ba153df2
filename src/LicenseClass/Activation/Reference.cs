namespace LicenseClass.Activation {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1434")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ActivationServiceBinding", Namespace="http://activation.example/activate")]
    public class ActivationService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        private System.Threading.SendOrPostCallback GetHashOperationCompleted;
        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public ActivationService() {
            this.Url = global::LicenseClass.Properties.Settings.Default.Licensing_Activation_ActivationService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }

        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }

        /// <remarks/>
        public event GetHashCompletedEventHandler GetHashCompleted;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("http://www.activation.example/service/activate.php/GetHash", RequestNamespace="", ResponseNamespace="")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string GetHash(int programId, string email, string uniqueid, string activationid, int appid) {
            object[] results = this.Invoke("GetHash", new object[] {
                        programId,
                        email,
                        uniqueid,
                        activationid,
                        appid});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetHashAsync(int programId, string email, string uniqueid, string activationid, int appid) {
            this.GetHashAsync(programId, email, uniqueid, activationid, appid, null);
        }
        
        /// <remarks/>
        public void GetHashAsync(int programId, string email, string uniqueid, string activationid, int appid, object userState) {
            if ((this.GetHashOperationCompleted == null)) {
                this.GetHashOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetHashOperationCompleted);
            }
            this.InvokeAsync("GetHash", new object[] {
                        programId,
                        email,
                        uniqueid,
                        activationid,
                        appid}, this.GetHashOperationCompleted, userState);
        }
        
        private void OnGetHashOperationCompleted(object arg) {
            if ((this.GetHashCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetHashCompleted(this, new GetHashCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1434")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class GetHashCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;
        
        internal GetHashCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1434")]
    public delegate void GetHashCompletedEventHandler(object sender, GetHashCompletedEventArgs e);
}
