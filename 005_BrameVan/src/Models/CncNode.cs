/*
 * Defines the abstract base record for CNC program nodes, holding an identifier, position index,
 * node type and name, and registers its subtypes for polymorphic JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace BrameVan.Models;

/// <summary>
/// System.Text.Json writes each string as the type discriminator when serializing through CncNode,
/// and reads it back to choose the subtype; an unregistered subtype cannot be serialized this way.
/// </summary>
[JsonDerivedType(typeof(ReferencePointNode), "ReferencePoint")]
[JsonDerivedType(typeof(SaveNodeWithImageNode), "SaveNodeWithImage")]
[JsonDerivedType(typeof(SaveNodeNode), "SaveNode")]
[JsonDerivedType(typeof(SavePositionNode), "SavePosition")]
[JsonDerivedType(typeof(InspectionModuleNode), "InspectionModule")]
[JsonDerivedType(typeof(InspectionMarkerNode), "InspectionMarker")]
[JsonDerivedType(typeof(PauseDialogNode), "PauseDialog")]
[JsonDerivedType(typeof(WaitDelayNode), "WaitDelay")]
[JsonDerivedType(typeof(CompleteProgramNode), "CompleteProgram")]
public abstract record CncNode(
    Guid Id,
    int Index,
    CncNodeType NodeType,
    string Name);
