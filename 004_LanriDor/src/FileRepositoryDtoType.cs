/*
 * Maps FileRepositoryDto onto a Hot Chocolate GraphQL object type named FileRepository and gives
 * each exposed property a schema description. Hot Chocolate runs Configure once while it builds
 * the schema. Each field is bound through a lambda on the DTO property, so removing or retyping a
 * property breaks compilation here. Renaming a property changes the field name clients see.
 */
using HotChocolate.Types;
using LanriDor.Web.Internal.GraphQLProvider.Dtos;

public class FileRepositoryDtoType : ObjectType<FileRepositoryDto>
{
    protected override void Configure(IObjectTypeDescriptor<FileRepositoryDto> descriptor)
    {
        // Clients see this type as FileRepository whatever the C# class is called, so changing
        // this string changes the public schema and breaks existing queries that name it.
        descriptor.Name("FileRepository").Description("Object type for file repository data.");
        descriptor
            .Field(f => f.FullPath)
            .Description("The full path of the file.");
        descriptor
            .Field(f => f.RelativePath)
            .Description("The relative path of the file.");
        descriptor
            .Field(f => f.FileName)
            .Description("The name of the file.");
        descriptor
            .Field(f => f.CreatedAt)
            .Description("The creation date of the file.");
        descriptor
            .Field(f => f.ModifiedAt)
            .Description("The last modification date of the file.");
        descriptor
            .Field(f => f.FileSize)
            .Description("The size of the file.");
        descriptor
            .Field(f => f.FileModifiedAt)
            .Description("The last modification date of the file's content.");
        descriptor
            .Field(f => f.FileHash)
            .Description("The hash of the file.");
        descriptor
            .Field(f => f.CatalogItem)
            .Description("The catalog item associated with the file.");
        descriptor
            .Field(f => f.UserUploaded)
            .Description("The user who uploaded the file.");
        descriptor
            .Field(f => f.IsComplete)
            .Description("Indicates if the file upload is complete.");
        // FileSizeSuffix is read from the DTO as stored. This type does no formatting, so whatever
        // builds the DTO must produce the suffixed text.
        descriptor
            .Field(f => f.FileSizeSuffix)
            .Description("The file size with a suffix (e.g., KB, MB, GB).");
        descriptor
            .Field(f => f.Username)
            .Description("The username of the user who uploaded the file.");
    }
}
