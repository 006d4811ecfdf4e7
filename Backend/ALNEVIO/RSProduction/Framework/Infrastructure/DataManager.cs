/*
 * Builds method metadata from loaded entity records and attaches it to entity definitions.
 * InjectMethodDefinitions reads method-definition and method-parameter-definition records from
 * entityList, turns each method record into an RSMetaMethod with its parameters, and stores it in
 * the Methods dictionary of the matching entry in _entityDefinitions, keyed by method id. It
 * relies on _entityDefinitions already holding the target entity definitions, because methods
 * bound to an unknown entity are logged and skipped. A failure on one method record is logged and
 * the loop moves on to the next.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure.FittingProcess;
using Microsoft.Practices.Unity;
using Newtonsoft.Json;
using RSProduction.Framework.Infrastructure;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Messages;
using DataRepositoryShared.Syncronization;
using LibraryDataProxy.Interfaces;
using LibraryDataProxy.Manager;
using Prism;
using Prism.Events;
using RSProduction.WPF.Base.Controls;
using RSProduction.WPF.Base.Managers;
using RSProduction.WPF.Base.Views;
using System;
using RSProduction.WPF.Base.Views.Controls;
using ALNEVIO.RSProduction.Utils;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Common.Interfaces;
using MessageBox = RSProduction.Framework.Infrastructure.ANDVW.MessageBox;
using DataRepositoryShared.Authorization;
using Library.WPF.Utils.Enums;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using DataRepositoryShared.Faults;
using System.ServiceModel;
using RSProduction.WPF.Base;
using DataRepositoryShared.Internals;
using Library.DataRepositoryShared.Syncronization;
using Library.Logic.ProcessActions.Messages;
using System.Net.Http;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        /// <summary>
        /// Changes _entityDefinitions in place and returns nothing; running it again replaces
        /// methods that share an id and sends an information message for each one.
        /// </summary>
        private void InjectMethodDefinitions()
        {
            try
            {
                // Both record kinds are filtered once up front, so the per-method parameter lookup
                // below scans only parameter records instead of every entity.
                List<RSEntity> methodDefinitions = entityList.GetList().Where(x => x.EntityTypeId == RSEntityTypes.RSMethodDefinition).ToList();
                List<RSEntity> methodParameterDefinitions = entityList.GetList().Where(x => x.EntityTypeId == RSEntityTypes.RSMethodParameterDefinition).ToList();

                foreach (RSEntity methodDefinition in methodDefinitions)
                {
                    try
                    {
                        // Entity and return-type links are stored as lists of Guids and only the
                        // first is used, so an empty list gives Guid.Empty; a DataValue that is
                        // not a List<Guid> throws InvalidCastException, which the inner catch
                        // logs.
                        var entityTypeId = ((List<Guid>)methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_EntityDefinition].DataValue).FirstOrDefault();
                        var returnDataType = ((List<Guid>)methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_ReturnDataType].DataValue).FirstOrDefault();

                        if (!_entityDefinitions.ContainsKey(entityTypeId))
                        {
                            _log.Warning(String.Format("Found method bound to an entity that does not exist, entity-id: {0}", entityTypeId), "InjectMethodDefinitions");
                            continue;
                        }

                        // Stays false when the field is missing, null or not parseable, since
                        // TryParse writes false on failure.
                        bool generateCommand = false;

                        if (methodDefinition.FieldData.ContainsKey(RSEntityTypes.RSMethodDefinition_GenerateCommand) && methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_GenerateCommand].DataValue != null)
                            Boolean.TryParse(methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_GenerateCommand].DataValue.ToString(), out generateCommand);
                        
                        // The caption is trimmed and passed through RemoveIllegalChars, while the
                        // raw value stays in the record for the comparison below.
                        RSMetaMethod methodDefintion = new RSMetaMethod()
                        {
                            EntityTypeID = entityTypeId,
                            Caption = methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString().Trim().RemoveIllegalChars(),
                            ID = methodDefinition.Id,
                            MethodBody = methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_MethodBody].DataValue.ToString(),
                            ReturnDataType = returnDataType,
                            GenerateCommand = generateCommand
                        };

                        // An empty cleaned caption abandons only this method, because the
                        // exception is caught by the inner catch.
                        if (String.IsNullOrEmpty(methodDefintion.Caption))
                        {
                            throw new ArgumentException("Method with illegal name", methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString());
                        }

                        // Any difference between the raw and cleaned caption counts as a rename,
                        // so " Calc " becoming "Calc" logs a warning even though only whitespace
                        // was removed.
                        if (methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString() != methodDefintion.Caption)
                        {
                            _log.Warning(string.Format("Found method with illegal name, changed it from {0} to {1}", methodDefinition.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString(), methodDefintion.Caption), "InjectMethodDefinitions");
                        }

                        methodDefintion.Parameters = new Dictionary<Guid, RSMetaMethodParameter>();

                        // Counts parameters in the order of the filtered list and supplies the
                        // default Position.
                        int index = 0;
                        // Parameters are matched by the first id in their method link field, so a
                        // parameter record with an empty link list gets Guid.Empty and never
                        // matches a real method id; one without a link list matches no method.
                        var methodParameters = methodParameterDefinitions.Where(p => p.FieldData.ContainsKey(RSEntityTypes.RSMethodParameterDefinition_MethodDefinition) && (p.FieldData[RSEntityTypes.RSMethodParameterDefinition_MethodDefinition].DataValue as List<Guid>)?.FirstOrDefault() == methodDefintion.ID).ToList();
                        foreach (RSEntity parameterDefinition in methodParameters)
                        {
                            var dataType = ((List<Guid>)parameterDefinition.FieldData[RSEntityTypes.RSMethodParameterDefinition_DataType].DataValue).FirstOrDefault();

                            // The Position field overrides the running index: the third parameter
                            // (index 2) gets 2 when the field is absent or null, but 0 when the
                            // field holds "abc", because TryParse writes 0 on failure.
                            int position = index;

                            if (parameterDefinition.FieldData.ContainsKey(RSEntityTypes.RSMethodParameterDefinition_Position) && parameterDefinition.FieldData[RSEntityTypes.RSMethodParameterDefinition_Position].DataValue != null)
                                Int32.TryParse(parameterDefinition.FieldData[RSEntityTypes.RSMethodParameterDefinition_Position].DataValue.ToString(), out position);
                            

                            RSMetaMethodParameter methodParameterDefinition = new RSMetaMethodParameter()
                            {
                                ID = parameterDefinition.Id,
                                Caption = parameterDefinition.FieldData[RSEntityTypes.RSMethodParameterDefinitionn_Caption].DataValue.ToString(),
                                DataType = dataType,
                                Position = position
                            };

                            // Parameters are keyed by record id, so a duplicate id throws here and
                            // the whole method is dropped by the inner catch.
                            methodDefintion.Parameters.Add(parameterDefinition.Id, methodParameterDefinition);

                            index++;
                        }

                        // An entity definition may arrive with no Methods dictionary, so one is
                        // created the first time a method is attached.
                        if (_entityDefinitions[methodDefintion.EntityTypeID].Methods == null)
                            _entityDefinitions[methodDefintion.EntityTypeID].Methods = new Dictionary<Guid, RSMetaMethod>();

                        if (!_entityDefinitions[methodDefintion.EntityTypeID].Methods.ContainsKey(methodDefintion.ID))
                            _entityDefinitions[methodDefintion.EntityTypeID].Methods.Add(methodDefintion.ID, methodDefintion);
                        else
                        {
                            // This occurs if the method already is added to the RSMetaEntity in _entityDefinitions
                            // Should not occur if sequence is correct
                            _entityDefinitions[methodDefintion.EntityTypeID].Methods.Remove(methodDefintion.ID);
                            // Remove followed by Add makes the definition read in this pass
                            // replace the earlier one.
                            _entityDefinitions[methodDefintion.EntityTypeID].Methods.Add(methodDefintion.ID, methodDefintion);

                            SendAndLogInformationMessage(string.Format("Method: {0} was already added to: {1}", methodDefintion.Caption, _entityDefinitions[methodDefintion.EntityTypeID].Caption));
                        }
                    }
                    catch (Exception exc)
                    {
                        // Logs the failure for this method record only; the remaining method
                        // records are still processed.
                        _log.UnhandledException(exc, "InjectMethodDefinitions");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-method loop, such as an error while building
                // the two filtered lists from entityList.
                _log.UnhandledException(ex, "InjectMethodDefinitions");
            }
        }
    }
}
