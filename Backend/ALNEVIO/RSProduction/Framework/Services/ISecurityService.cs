using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Services
{
  /// <summary>
  /// Class to save user rights
  /// </summary>
  public class SecurityToken
  {
    /// <summary>
    /// Default constructor
    /// </summary>
    public SecurityToken()
    {
    }
    /// <summary>
    /// Constructor that sets all boolean to the given param
    /// </summary>
    public SecurityToken(bool setAll)
    {
      // All three flags take the same value, so new SecurityToken(true) grants read, write and
      // execute at once and new SecurityToken(false) matches the default constructor. A flag added
      // later must also be set here, or it stays false for a token built with true.
      this.CanWrite = setAll;
      this.CanRead = setAll;
      this.CanExecute = setAll;
    }
    /// <summary>
    /// Return true, if the actual user has right to read file in the actual repository
    /// </summary>
    public bool CanRead { get; set; }
    /// <summary>
    /// Return true, if the actual user has right to write file in the actual repository
    /// </summary>
    public bool CanWrite { get; set; }
    /// <summary>
    /// Return true, if the actual user has right to run task
    /// </summary>
    public bool CanExecute { get; set; }
  }

  /// <summary>
  /// Interface for the security into framework
  /// </summary>
  public interface ISecurityService
  {
    /// <summary>
    /// Returns the rights of the given user for the IRSProxyItem file object
    /// </summary>
    SecurityToken GetUserRights(object user, IRSProxyItem item);

    /// <summary>
    /// Returns the rights of the actual user for the IRSProxyItem file object
    /// </summary>
    SecurityToken GetUserRights(IRSProxyItem item);
  }
}
