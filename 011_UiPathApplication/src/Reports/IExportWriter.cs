/*
 * Export writer over DTOs keyed by long: call Initialize with the target stream, then Append
 * batches; For maps a member to a value function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Reports
{
    public interface IExportWriter<TDto>
        where TDto : EntityDto<long>
    {
        Stream OutputStream { get; }

        Task Initialize(Stream stream);
        Task Append(IEnumerable<TDto> data);
        /// <summary>
        /// Returns a writer so that calls can be chained.
        /// </summary>
        IExportWriter<TDto> For(Expression<Func<TDto, object>> expression, Func<TDto, object> func);
    }
}
